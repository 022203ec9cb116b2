// Stand-in for the host's synchronization library TSSyncLib: the enums its interop assembly declares.
namespace TSSyncLib {
    
    
    // COM enum TSSyncLib.EnqueueResult
    // {85C78E97-5ED1-11D3-BC07-006008CA11D4}
    public enum EnqueueResult {
        EnqueueResult_Enqueued = 0,
        EnqueueResult_DiscardedElement = 1,
        EnqueueResult_NotEnqueued = 2,
    }
    
    // COM enum TSSyncLib.FullQueueOption
    // {85C78E97-5ED1-11D3-BC07-006008CA11D4}
    public enum FullQueueOption {
        FullQueueOption_Wait = 0,
        FullQueueOption_DiscardFrontElement = 1,
        FullQueueOption_DiscardBackElement = 2,
        FullQueueOption_DoNotEnqueue = 3,
    }
    
    // COM enum TSSyncLib.WaitResult
    // {85C78E97-5ED1-11D3-BC07-006008CA11D4}
    public enum WaitResult {
        WaitResult_Success = 0,
        WaitResult_TimeoutOccurred = 1,
        WaitResult_TerminateOrAbortOccurred = 2,
        WaitResult_DeadlockDetected = 3,
    }
}
