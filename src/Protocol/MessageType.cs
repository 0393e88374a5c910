namespace ValvaRen.Core.Protocol;

/// <summary>
/// Tipo del messaggio contenuto in una <see cref="Envelope"/>: un membro per
/// ogni record di ValvaRen.Core.Models che viaggia da solo. Viaggia come un
/// byte: i valori sono stabili, se ne aggiungono di nuovi senza cambiare questi.
/// </summary>
public enum MessageType : byte
{
    Unknown = 0,

    // Sessione
    SessionRequest = 1,
    SessionResponse = 2,
    SessionInfo = 3,
    E2eHello = 4,
    ErrorMessage = 5,
    PermissionRequest = 6,
    PermissionResponse = 7,
    HostStatusInfo = 8,
    PeerInfo = 9,

    // Account e server
    AvaBucksStatus = 10,
    ServerNotice = 11,
    OwnDevice = 12,
    EmailLoginResult = 13,

    // Chat
    ChatMessage = 20,
    ChatTyping = 21,
    DirectChatMessage = 22,
    DirectChatAck = 23,

    // Schermo
    ScreenFrame = 30,
    ScreenInfoList = 31,
    ScreenSelect = 32,
    QualitySettings = 33,
    StreamModeRequest = 34,
    ViewerSizeRequest = 35,
    MediaAck = 36,
    ToggleMessage = 37,

    // Input
    MouseMoveEvent = 40,
    MouseButtonEvent = 41,
    MouseWheelEvent = 42,
    KeyboardEvent = 43,
    ClipboardData = 44,

    // Audio e webcam
    AudioFrame = 50,
    WebcamFrame = 51,

    // File e stampa
    FileListRequest = 60,
    FileListResponse = 61,
    FileDownloadRequest = 62,
    FileTransferStart = 63,
    FileChunk = 64,
    FileTransferEnd = 65,
    PrinterList = 66,
    PrintJob = 67,
}
