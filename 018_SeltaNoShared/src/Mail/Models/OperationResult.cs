/*
 * Result of a mail operation, where success means no error type: IsSuccess is true exactly when
 * ErrorType has no value. Instances come from the static Success and Fail factories, because the
 * constructors are not public. The generic subclass adds a Data payload, which is default(TData)
 * on failure.
 */
using SeltaNo.Shared.Mail.Enums;

namespace SeltaNo.Shared.Mail.Models
{
    public class OperationResult
    {
        protected OperationResult(OperationResultType? errorType, string message)
        {
            ErrorType = errorType;
            Message = message;
        }

        public OperationResultType? ErrorType { get; }

        public string Message { get; }

        public bool IsSuccess => !ErrorType.HasValue;

        public static OperationResult Success()
        {
            return new OperationResult(null, null);
        }

        /// <summary>
        /// Passing a null errorType gives a result whose IsSuccess is true even though a message is
        /// set.
        /// </summary>
        public static OperationResult Fail(OperationResultType? errorType, string message)
        {
            return new OperationResult(errorType, message);
        }
    }

    public class OperationResult<TData> : OperationResult
    {
        private OperationResult(OperationResultType? errorType, string message, TData result) : base(errorType, message)
        {
            Data = result;
        }

        public TData Data { get; }

        public static OperationResult<TData> Success(TData data)
        {
            return new OperationResult<TData>(null, null, data);
        }

        public static OperationResult<TData> Fail(OperationResultType? errorType, string message)
        {
            return new OperationResult<TData>(errorType, message, default(TData));
        }
    }
}
