using CaldeDor.Trace.Utils;

namespace CaldeDor.Trace.Sections
{
    /// <summary>
    /// Marks entry and exit of user-chosen methods as nested steps on the active transaction.
    /// </summary>
    public class HookMethodSection
    {
        /// <summary>
        /// This is a static, non-atomic counter shared across all threads. It is only ever written
        /// to the debug log.
        /// </summary>
        static int callCounter = 0;
        
        public static void PreAction(string userMethodName)
        {
            callCounter++;

            var transaction = ActiveTransaction.Instance.Transaction;
            if (transaction == null)
            {
                return;
            }

            // The transaction's depth is incremented even when no step is created, and PostAction
            // always decrements it. This keeps the two calls balanced.
            var methodStep = StepFactory.CreateStepHookMethod(userMethodName, transaction.MethodHookDepth++);
            if (methodStep == null) return;

            Tracer.Instance.StartSection(methodStep);
        }

        public static void PostAction()
        {
            callCounter--;
            DebugLogs.Instance.Log($"[HookMethod] callCounter {callCounter}");

            var transaction = ActiveTransaction.Instance.Transaction;
            if (transaction != null)
            {
                transaction.MethodHookDepth--;
            }

            // The transaction's current step is ended when it is a HookMethod step, so a pre call
            // that opened none ends no enclosing step; pre and post calls must nest correctly for
            // the matching step to close.
            var methodStep = transaction?.CurrentStep;
            if (methodStep == null || methodStep.MessageHash != "HookMethod") return;

            Tracer.Instance.EndSection(methodStep);
        }
    }
}
