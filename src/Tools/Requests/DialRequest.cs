/*
 * A request that loads a dial by code, directly when running on the server and through the data
 * portal otherwise. Fetch first checks DialCache, falls back to DialFactory, and caches only dials
 * marked server-static. An optional filtering criteria makes Result a filtered clone instead of
 * the dial itself. The loaded dial travels back in Result through OnGetState and OnSetState, and
 * the nested Criteria carries the code and the filter.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Caching;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;
using JalreZa.Tools;

namespace JalreZa.Tools.Requests
{
    [Serializable]
    internal sealed class DialRequest : BaseRequest<DialRequest, DialRequest.Criteria>
    {
        public IDial Result { get; private set; }

        /// <summary>
        /// On the server the request runs Fetch in-process without the portal; elsewhere the
        /// criteria go through DataPortal.Fetch.
        /// </summary>
        public static DialRequest Get(string code, DialFilteringCriteria filteringCriteria = null)
        {
            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
            {
                DialRequest request = new DialRequest();
                request.Fetch(new Criteria(code, filteringCriteria));
                return request;
            }
            else
                return DataPortal.Fetch<DialRequest>(new Criteria(code, filteringCriteria));
        }

        /// <summary>
        /// The server path wraps the synchronous fetch in a completed task, so that work runs on
        /// the calling thread. The client path returns the portal's task.
        /// </summary>
        public static Task<DialRequest> GetAsync(string code, DialFilteringCriteria filteringCriteria = null)
        {
            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
            {
                DialRequest request = new DialRequest();
                request.Fetch(new Criteria(code, filteringCriteria));
                return Task.FromResult(request);
            }
            else
                return DataPortal.FetchAsync<DialRequest>(new Criteria(code, filteringCriteria));
        }

        private DialRequest()
        {
            /* require use of factory methods */
        }

        private DialRequest(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            /* require use of factory methods */
        }

        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            info.AddValue("Result", this.Result);
        }

        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            // Reads Result back as IDial under the same key that OnGetState writes.
            this.Result = (IDial)info.GetValue("Result", _idialType);
        }

        private static readonly Type _idialType = typeof(IDial);

        protected override void Fetch(Criteria criteria)
        {
            // A cache hit skips the factory entirely.
            IDial dial = DialCache.GetDial(criteria.Code);

            if (dial == null)
            {
                dial = DialFactory.Get(criteria.Code);

                // Dials not marked server-static are built again by DialFactory on every request.
                if (dial.IsServerStatic)
                {
                    DialCache.SetDial(dial);
                }
            }

            // With a filter, the expression is compiled on each call and applied through GetClone.
            // Without one, Result is the dial instance itself, which is the cached instance when
            // it was cached.
            this.Result = criteria.DialFilteringCriteria == null
                ? dial
                : dial.GetClone(false, criteria.DialFilteringCriteria.ToExpression().Compile());
        }

        /// <summary>
        /// The serializable payload for the portal. A null filter means no filtering.
        /// </summary>
        [Serializable]
        internal sealed class Criteria : CriteriaBase<Criteria>
        {
            private static readonly IPropertyInfo<string> CodeProperty =
                RegisterProperty<string>(p => p.Code);

            public string Code
            {
                get { return ReadProperty<string>(CodeProperty); }
                private set { LoadProperty<string>(CodeProperty, value); }
            }

            private static readonly IPropertyInfo<DialFilteringCriteria> DialFilteringCriteriaProperty =
                RegisterProperty<DialFilteringCriteria>(p => p.DialFilteringCriteria);

            public DialFilteringCriteria DialFilteringCriteria
            {
                get { return ReadProperty<DialFilteringCriteria>(DialFilteringCriteriaProperty); }
                private set { LoadProperty<DialFilteringCriteria>(DialFilteringCriteriaProperty, value); }
            }

            public Criteria(string code, DialFilteringCriteria filteringCriteria)
            {
                this.Code = code;
                this.DialFilteringCriteria = filteringCriteria;
            }

            private Criteria(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
    }
}
