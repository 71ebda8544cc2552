/*
 * Names fifteen phases numbered 0 through 14. The values are written out, so each name keeps its
 * number even if members are reordered or new ones are inserted between them.
 */
namespace ImpositionActivation
{
    internal enum ActivationPhase
    {
        HandoffWaitingOldExit      = 0,
        SwitchIntent               = 1,
        PointerSwitched            = 2,
        CandidateStarted           = 3,
        HealthVerified             = 4,
        PreviousRecorded           = 5,
        CommitReleasing            = 6,
        CandidateReleased          = 7,
        RollbackIntent             = 8,
        CandidateStopped           = 9,
        DataRestored               = 10,
        PointerRestored            = 11,
        PreviousRestored           = 12,
        SourceStarted              = 13,
        SourceHealthy              = 14,
    }
}
