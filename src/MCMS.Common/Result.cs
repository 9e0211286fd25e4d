/*
 * Result and status types returned by operations. They cover detailed codes, coarse success or
 * failure types, alerts, and containers for data-source, insert and update outcomes.
 * OperationResult derives its ResultType from the code it is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace MCMS.Common.Result
{
    public enum ResultCode
    {
        Success = 0,
        /// <summary>
        /// Successful is an alias of Success, which is 0. The remaining members count up from 1, so
        /// InvalidParameter is 1 and Failure is 11.
        /// </summary>
        Successful = Success,
        InvalidParameter,
        UnsuccessfulOperation,
        FoundNotJson,
        ExceptionError,
        SqlGeneratorQueryNotFound,
        SqlGeneratorJoinNotFrom,
        SqlGeneratorJoinOnNull,
        Fatal,
        Exception,
        Error,
        Failure
    }

    public enum ResultType
    {
        Success = 0,
        Successful = Success,
        /// <summary>
        /// Three names share 0 and two share 1, so ResultType has only two distinct values.
        /// </summary>
        ResultSuccess = Success,
        Fail = 1,
        ResultFatalError = Fail
    }

    public enum NotificationType
    {
        Error
    }

    public class Alert
    {
        /// <summary>
        /// Leaves Message null and NotificationType at Error, its only value.
        /// </summary>
        public Alert()
        {
        }

        public Alert(string message, NotificationType notificationType)
        {
            Message = message;
            NotificationType = notificationType;
        }

        public string Message { get; set; }
        public NotificationType NotificationType { get; set; }
    }

    public class OperationResult
    {
        private ResultCode _resultCode;

        public OperationResult(ResultCode resultCode)
        {
            Alerts = new List<Alert>();
            ResultCode = resultCode;
        }

        /// <summary>
        /// ResultCode is not assigned here and reads as its default, ResultCode.Success, whatever
        /// type is passed.
        /// </summary>
        public OperationResult(ResultType resultType)
        {
            Alerts = new List<Alert>();
            ResultType = resultType;
        }

        // Setting the code sets the type: success for the success code, failure otherwise.
        public ResultCode ResultCode
        {
            get { return _resultCode; }
            set
            {
                _resultCode = value;
                // Successful equals Success, so it also yields ResultType.Success. Assigning
                // ResultType later overrides this, and assigning the code again overrides that in
                // turn.
                ResultType = value == ResultCode.Success ? ResultType.Success : ResultType.Fail;
            }
        }

        public ResultType ResultType { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public dynamic Entity { get; set; }
        public List<Alert> Alerts { get; set; }
    }

    public class MDataSourceResult
    {
        /// <summary>
        /// There is no constructor, so Results and OutParameters stay null until filled.
        /// </summary>
        public ResultCode ResultCode { get; set; }
        public string ResultMessage { get; set; }
        public List<DataTable> Results { get; set; }
        public string Sql { get; set; }
        public NameValueCollection OutParameters { get; set; }
    }

    public class InsertResult
    {
        public InsertResult()
        {
            Alerts = new List<Alert>();
        }

        /// <summary>
        /// ResultType starts as Success, the value 0, until it is set. The same holds for
        /// UpdateResult.
        /// </summary>
        public ResultType ResultType { get; set; }
        public List<Alert> Alerts { get; set; }
        public Guid ContentId { get; set; }
        public int InsertedId { get; set; }
    }

    public class UpdateResult
    {
        public UpdateResult()
        {
            Alerts = new List<Alert>();
        }

        public ResultType ResultType { get; set; }
        public List<Alert> Alerts { get; set; }
        public int AffectedRows { get; set; }
    }
}
