/*
 * Runs queued actions on Unity's main thread every frame and maps Escape, Enter and Up/Down keys
 * (plus controller buttons) to menu actions. State is static and shared across instances. The most
 * recently awakened instance is the one RunDelayed uses to host coroutines. _selectedIndex is the
 * keyboard-highlighted server row, which Enter connects to and ResetSelection clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BifrostConnect.UI
{
    public class MenuEscapeHandler : MonoBehaviour
    {
        public FejdStartup Instance;
        /// <summary>
        /// Cleared only by the same instance, so an older handler being destroyed cannot null out a
        /// newer one.
        /// </summary>
        private static MenuEscapeHandler _activeInstance;
        private static readonly Queue<Action> _mainThreadQueue = new Queue<Action>();
        /// <summary>
        /// -1 means nothing is highlighted; Enter connects only when the index is within [0, server
        /// count).
        /// </summary>
        private static int _selectedIndex = -1;

        private void Awake()
        {
            _activeInstance = this;
        }

        private void OnDestroy()
        {
            if (_activeInstance == this) {
                _activeInstance = null;
            }
        }

        /// <summary>
        /// Can be called from any thread; the lock guards against Update dequeuing at the same
        /// time.
        /// </summary>
        public static void RunOnMainThread(Action action)
        {
            lock (_mainThreadQueue) {
                _mainThreadQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// Without an active instance, the delay runs on the thread pool and the action is then
        /// queued. It executes only once some handler's Update drains the queue. For example, 0.5 s
        /// becomes Task.Delay(500).
        /// </summary>
        public static void RunDelayed(float delaySeconds, Action action)
        {
            if (_activeInstance != null && _activeInstance.gameObject.activeInHierarchy) {
                _activeInstance.StartCoroutine(RunDelayedCoroutine(delaySeconds, action));
            } else {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay((int)(delaySeconds * 1000));
                    RunOnMainThread(action);
                });
            }
        }

        private static IEnumerator RunDelayedCoroutine(float delay, Action action)
        {
            // Realtime wait, so a paused or scaled Time.timeScale does not stretch the delay.
            yield return new WaitForSecondsRealtime(delay);
            action();
        }

        private void Update()
        {
            // WHY: Execute queued actions on Unity's main thread
            while (_mainThreadQueue.Count > 0) {
                Action action = null;
                // Count is read outside the lock and checked again inside it. The action runs
                // after the lock is released, so it may enqueue further actions, which are drained
                // in the same frame.
                lock (_mainThreadQueue) {
                    if (_mainThreadQueue.Count > 0) {
                        action = _mainThreadQueue.Dequeue();
                    }
                }
                // Logging instead of rethrowing keeps one failing action from blocking the rest of
                // the queue.
                try {
                    if (action != null) {
                        action();
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogError($"Exception executing queued action on main thread: {ex}");
                }
            }

            bool escapePressed = Input.GetKeyDown(KeyCode.Escape);
            if (!escapePressed && ZInput.instance != null) {
                escapePressed = ZInput.GetButtonDown("JoyButton1") || ZInput.GetButtonDown("JoyMenu");
            }

            if (escapePressed && Instance != null) {
                MenuBuilder.HandleEscape(Instance);
            }

            // WHY: Check if an InputField is active so Enter doesn't conflict with menu selection.
            bool isTyping = false;
            GameObject selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected != null) {
                if (selected.GetComponent<InputField>() != null || (selected.GetComponent<TMP_InputField>() != null)) {
                    isTyping = true;
                }
            }

            bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (!enterPressed && ZInput.instance != null) {
                enterPressed = ZInput.GetButtonDown("JoyButton0");
            }

            // isTyping also blocks Enter from confirming the password panel while a field has
            // focus.
            if (!isTyping && enterPressed) {
                // WHY: Enter confirms the password panel when it is open; otherwise, on the
                // menu with nothing else open, it connects to the highlighted server.
                if (MenuBuilder.IsConfirmPanelOpen()) {
                    MenuBuilder.ConfirmCurrentServer();
                } else if (MenuBuilder.IsMenuOpen() && !MenuBuilder.IsAnyModalOpen() &&
                    _selectedIndex >= 0 && _selectedIndex < MenuBuilder.GetServerCount()) {
                    MenuBuilder.ConnectToSelectedServer(Instance, _selectedIndex);
                }
            }

            // WHY: Down/Up arrows cycle through our servers only while the main
            // BifrostConnect menu is open and no input field has focus.
            if (MenuBuilder.IsMenuOpen() && !MenuBuilder.IsAnyModalOpen() && MenuBuilder.GetServerCount() > 0 && !isTyping) {
                bool downPressed = Input.GetKeyDown(KeyCode.DownArrow);
                bool upPressed = Input.GetKeyDown(KeyCode.UpArrow);

                if (downPressed) {
                    // From -1, Down selects row 0; the index clamps at the last row, so with 3
                    // servers it stays at 2.
                    _selectedIndex = Mathf.Min(_selectedIndex + 1, MenuBuilder.GetServerCount() - 1);
                    MenuBuilder.HighlightServer(_selectedIndex);
                } else if (upPressed) {
                    // From -1, Up also lands on 0, because Max(-2, 0) is 0.
                    _selectedIndex = Mathf.Max(_selectedIndex - 1, 0);
                    MenuBuilder.HighlightServer(_selectedIndex);
                }
            }
        }

        public static void ResetSelection()
        {
            // Only the keyboard selection is reset; the visual highlight is cleared separately
            // just below.
            _selectedIndex = -1;
            MenuBuilder.ClearHighlight();
        }
    }
}
