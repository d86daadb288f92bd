namespace ZalviRel.Desktop.Bridge.SingleInstance;

/// <summary>What a command line or <c>zalvirel://</c> link asks for.</summary>
public enum ProtocolAction
{
    Unknown,
    Launch,
    Wake,
    ShowMainWindow,
    SignFile,
    FilePath,
    RedirectSession,
}
