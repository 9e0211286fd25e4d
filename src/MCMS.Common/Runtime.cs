using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using MCMS.Common.Result;
using MCMS.Common.Runtime.EventChange;

namespace MCMS.Common.Runtime
{
    // The process-wide engine: the services the program resolves by type.
    public static class EngineContext
    {
        private static readonly Engine Instance = new Engine();

        public static Engine Current
        {
            get { return Instance; }
        }
    }

    // DataChangeExecuter is the one service the program resolves.
    public class Engine
    {
        private readonly DataChangeExecuter _dataChangeExecuter = new DataChangeExecuter();

        public T Resolve<T>() where T : class
        {
            return (T)(object)_dataChangeExecuter;
        }
    }
}

namespace MCMS.Common.Runtime.EventChange
{
    public enum DataState
    {
        Update
    }

    public class ApproveBeforeResult
    {
        public ApproveBeforeResult()
        {
            Alerts = new List<Alert>();
        }

        public List<Alert> Alerts { get; set; }
        public ResultType ResultType { get; set; }
        public bool IsContinue { get; set; }
    }

    public class ApproveAfterResult
    {
        public ApproveAfterResult()
        {
            Alerts = new List<Alert>();
        }

        public List<Alert> Alerts { get; set; }
    }

    // Runs around the approval of a list item. No list has handlers of its own,
    // so the approval goes ahead without alerts.
    public class DataChangeExecuter
    {
        public ApproveBeforeResult BeforeApprove(string tableName, NameValueCollection values, DataState state)
        {
            return new ApproveBeforeResult { ResultType = ResultType.Success, IsContinue = true };
        }

        public ApproveAfterResult AfterApprove(string tableName, NameValueCollection values, Guid contentId, Guid siteLanguageId, DataState state)
        {
            return new ApproveAfterResult();
        }
    }
}
