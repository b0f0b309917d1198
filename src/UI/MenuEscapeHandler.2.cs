/*
 * Runs work on Unity's main thread for code that starts elsewhere, and turns keyboard and
 * controller input into actions on the server menu in MenuBuilder. Background callers hand work to
 * RunOnMainThread or RunDelayed; Update drains that queue first each frame, then checks back,
 * confirm and arrow keys. The static active instance, queue and selected index are shared by every
 * handler, so one live component serves all callers.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BifrostConnect.UI
{
    public class MenuEscapeHandler : MonoBehaviour
    {
        public FejdStartup Instance;
        private static MenuEscapeHandler _activeInstance;
        private static readonly Queue<Action> _mainThreadQueue = new Queue<Action>();

        /// <summary>
        /// -1 means no server is selected; Enter does nothing until an arrow key picks one, and
        /// Down from -1 selects index 0.
        /// </summary>
        private static int _selectedIndex = -1;

        private void Awake()
        {
            _activeInstance = this;
        }

        private void OnDestroy()
        {
            // Cleared only if this is still the registered instance, so destroying an older
            // handler cannot unregister a newer one.
            if (_activeInstance == this) _activeInstance = null;
        }

        public static void RunOnMainThread(Action action)
        {
            lock (_mainThreadQueue)
            {
                _mainThreadQueue.Enqueue(action);
            }
        }

        public static void RunDelayed(float delaySeconds, Action action)
        {
            // Coroutines cannot start on an inactive object, so the fallback waits on a background
            // task and then queues the action for whichever handler next runs Update; 0.5 seconds
            // becomes a 500 ms wait.
            if (_activeInstance != null && _activeInstance.gameObject.activeInHierarchy)
            {
                _activeInstance.StartCoroutine(RunDelayedCoroutine(delaySeconds, action));
            }
            else
            {
                Task.Run(async () =>
                {
                    await Task.Delay((int)(delaySeconds * 1000f));
                    RunOnMainThread(action);
                });
            }
        }

        private static IEnumerator RunDelayedCoroutine(float delay, Action action)
        {
            // Realtime seconds, so a paused or scaled game clock does not stretch the delay.
            yield return new WaitForSecondsRealtime(delay);
            action();
        }

        private void Update()
        {
            // Count is read without the lock, so it is checked again inside; actions queued by a
            // running action are drained in the same frame.
            while (_mainThreadQueue.Count > 0)
            {
                Action task = null;
                lock (_mainThreadQueue)
                {
                    if (_mainThreadQueue.Count > 0) task = _mainThreadQueue.Dequeue();
                }

                try
                {
                    task?.Invoke();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Exception executing queued action on main thread: {ex}");
                }
            }

            bool escapePressed = Input.GetKeyDown(KeyCode.Escape);
            
            // Listen for ZInput JoyButton1 (Circle/B on controllers)
            if (!escapePressed && ZInput.instance != null)
            {
                // Controller back buttons are read only when Escape was not pressed.
                escapePressed = (ZInput.GetButtonDown("JoyButton1") || ZInput.GetButtonDown("JoyMenu"));
            }

            if (escapePressed && Instance != null)
            {
                MenuBuilder.HandleEscape(Instance);
            }

            // Check if an input field has focus
            bool inputFocused = false;
            var currentSelect = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (currentSelect != null)
            {
                // A focused text field blocks Enter and arrow navigation, so typing an address or
                // password is not taken as menu input.
                if (currentSelect.GetComponent<InputField>() != null || currentSelect.GetComponent<TMP_InputField>() != null)
                {
                    inputFocused = true;
                }
            }

            // 1. Listen for Enter/KeypadEnter or ZInput JoyButton0 (Cross/A on controllers)
            bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (!enterPressed && ZInput.instance != null)
            {
                enterPressed = ZInput.GetButtonDown("JoyButton0");
            }

            if (!inputFocused && enterPressed)
            {
                // An open confirm panel takes Enter before any selected server is connected.
                if (MenuBuilder.IsConfirmPanelOpen())
                {
                    MenuBuilder.ConfirmCurrentServer();
                }
                else if (MenuBuilder.IsMenuOpen() && !MenuBuilder.IsAnyModalOpen() && _selectedIndex >= 0 && _selectedIndex < MenuBuilder.GetServerCount())
                {
                    MenuBuilder.ConnectToSelectedServer(Instance, _selectedIndex);
                }
            }

            // 2. Listen for Up/Down arrow keys on keyboard to navigate server buttons
            if (MenuBuilder.IsMenuOpen() && !MenuBuilder.IsAnyModalOpen() && MenuBuilder.GetServerCount() > 0)
            {
                if (!inputFocused)
                {
                    if (Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        // Clamped to the list; with 3 servers, Down at index 2 stays at 2, and Up
                        // at 0 stays at 0.
                        _selectedIndex = Mathf.Min(_selectedIndex + 1, MenuBuilder.GetServerCount() - 1);
                        MenuBuilder.HighlightServer(_selectedIndex);
                    }
                    else if (Input.GetKeyDown(KeyCode.UpArrow))
                    {
                        _selectedIndex = Mathf.Max(_selectedIndex - 1, 0);
                        MenuBuilder.HighlightServer(_selectedIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns to the no-selection state, so Enter connects nowhere until a new arrow press.
        /// </summary>
        public static void ResetSelection()
        {
            _selectedIndex = -1;
            MenuBuilder.ClearHighlight();
        }
    }
}
