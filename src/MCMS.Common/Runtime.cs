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
        private static readonly Lazy<Engine> Instance = new Lazy<Engine>(() => new Engine());

        public static Engine Current
        {
            get { return Instance.Value; }
        }
    }

    public class Engine
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        internal Engine()
        {
            _services[typeof(DataChangeExecuter)] = new DataChangeExecuter();
        }

        public T Resolve<T>() where T : class
        {
            object service;
            if (!_services.TryGetValue(typeof(T), out service))
            {
                throw new InvalidOperationException("No service is registered for " + typeof(T).FullName);
            }
            return (T)service;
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
