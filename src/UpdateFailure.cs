namespace BrontoPDF;
/// <summary>The reason an update check or install did not happen.</summary>
public sealed class UpdateFailure(UpdateFailure.Kind reason, string? message = null)
    : Exception(message ?? reason.ToString())
{
    public enum Kind
    {
        Offline,
        NotAuthentic,
        ReadOnly,
        UpToDate,
        Cancelled,
        Other,
    }
    /// <summary>
    /// Cancelled produces empty Text, so callers can leave it unshown.
    /// </summary>
    public Kind Reason { get; } = reason;
    /// <summary>The text to present; empty for <see cref="Kind.Cancelled"/>.</summary>
    public string Text => Reason switch
    {
        Kind.Offline => Strings.Get("update.errorOffline"),
        Kind.NotAuthentic => Strings.Get("update.errorNotAuthentic"),
        Kind.ReadOnly => Strings.Get("windows.updateErrorReadOnly"),
        Kind.UpToDate => Strings.Format("update.upToDate", ("version", Updater.CurrentVersion)),
        Kind.Cancelled => "",
        _ => Strings.Format("update.errorOther", ("message", Message)),
    };
}
