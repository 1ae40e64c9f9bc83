using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when user cancels some needed def which needs to be done to proceed the main task
    /// </summary>
    public class OperationCanceledException : Exception
    {
        /// <summary>
        /// Shares its name with System.OperationCanceledException, so a catch clause picks one or
        /// the other by which namespace is in scope.
        /// </summary>
        public OperationCanceledException():base()
        {
        }
    }
}
