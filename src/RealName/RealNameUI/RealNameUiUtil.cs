/*
 * Lets real-name logic ask the UI to show or hide its windows without referencing it, by raising
 * static events the UI subscribes to. Each method invokes its event only when it has subscribers,
 * and logs any exception a handler throws instead of rethrowing it. The two addition windows first
 * pass the message through an optional text-fixing event.
 */
using System;
using BraroNia.Common;
using BraroNia.Log;

namespace BraroNia.RealName.UI
{
    public static class RealNameUiUtil
    {
        public static event Action<string> ShowRealNameWindowEvent;
        public static event Action HideRealNameWindowEvent;
        public static event Action<string> ShowPlayAdditionWindowEvent;
        public static event Action<string> ShowPurchaseAdditionWindowEvent;
        /// <summary>
        /// When several handlers subscribe to a Func event, the invocation returns only the last
        /// handler's result.
        /// </summary>
        public static event Func<string, string> FixPlayAdditionTextEvent;
        public static event Func<string, string> FixPurchaseAdditionTextEvent;

        public static void ShowRealNameWindow(string calledfrom = "logic")
        {
            try
            {
                // A handler exception is logged and swallowed, and handlers after it in the
                // invocation list do not run.
                ShowRealNameWindowEvent?.Invoke(calledfrom);
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"ShowRealNameWindowEvent Get Err:{e}");
            }
        }

        public static void HideRealNameWindow()
        {
            try
            {
                HideRealNameWindowEvent?.Invoke();
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"HideRealNameWindowEvent Get Err:{e}");
            }
        }

        public static void ShowPlayAdditionWindow(string msg)
        {
            try
            {
                if (FixPlayAdditionTextEvent != null)
                {
                    // The fixed text replaces msg before the show event, so the window receives
                    // the rewritten message. If the fixer throws, the window is not shown.
                    msg = FixPlayAdditionTextEvent.Invoke(msg);
                }

                ShowPlayAdditionWindowEvent?.Invoke(msg);
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"ShowPlayAdditionWindowEvent Get Err:{e}");
            }
        }

        public static void ShowPurchaseAdditionWindow(string msg)
        {
            try
            {
                if (FixPurchaseAdditionTextEvent != null)
                {
                    // Works the same way as the play-addition path, using the purchase events.
                    msg = FixPurchaseAdditionTextEvent.Invoke(msg);
                }

                ShowPurchaseAdditionWindowEvent?.Invoke(msg);
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"ShowPurchaseAdditionWindowEvent Get Err:{e}");
            }
        }
    }
}
