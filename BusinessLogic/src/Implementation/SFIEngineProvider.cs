/*
 * Holds one shared provider, created on first read of Instance, whose engine starts as the live
 * SFIEngine. The Set methods replace that engine with a new live engine or with a stub running a
 * chosen job behaviour. Callers should read SFIEngineInterface again after switching, because a
 * reference taken earlier still points to the previous engine object.
 */
using BusinessLogic.Stubs;
using ExecutionLogic.Job;
using IBusinessLogic.Engine;

namespace BusinessLogic.Implementation
{
    /// <summary>
    /// Provides the SFI Engine implementation and interface
    /// </summary>
    public class SFIEngineProvider
    {
        private static SFIEngineProvider m_SFIEngineProvider;

        public ISFIEngine SFIEngineInterface { get; private set; }

        public static SFIEngineProvider Instance
        {
            get
            {
                if (m_SFIEngineProvider == null)
                {
                    m_SFIEngineProvider = new SFIEngineProvider();
                }
                return m_SFIEngineProvider;
            }
        }

        /// <summary>
        /// Being private, this constructor leaves Instance as the only way to obtain a provider.
        /// </summary>
        private SFIEngineProvider()
        {
            SFIEngineInterface = new SFIEngine();
        }

        public void SetLiveImplementation()
        {
            // A fresh engine is built each time, so nothing held by the previous engine is carried
            // over.
            SFIEngineInterface = new SFIEngine();
        }
        public void SetHappyFlowStubImplementation()
        {
            // Each stub behaviour gets its own new stub instance.
            SFIEngineInterface = new SFIEngineFlowStub(StubJobBehaviour.HappyFlow);
        }
        public void SetCopyVerificationFailureStubImplementation()
        {
            SFIEngineInterface = new SFIEngineFlowStub(StubJobBehaviour.CopyVerificationFailed);
        }
        public void SetCopyOtherFailureStubImplementation()
        {
            SFIEngineInterface = new SFIEngineFlowStub(StubJobBehaviour.CopyOtherFailed);
        }
    }
}
