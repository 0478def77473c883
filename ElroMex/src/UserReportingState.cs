/// <summary>
/// The state of the user reporting flow.
/// </summary>
public enum UserReportingState
{
    /// <summary>
    /// Each report moves through these states in order and then returns to Idle.
    /// </summary>
    Idle,
    CreatingUserReport,
    ShowingForm,
    SubmittingForm
}
