namespace ValvaRen.Core.Security;

/// <summary>Stato di una <see cref="E2eSession"/>.</summary>
public enum E2eState
{
    /// <summary>Handshake in corso: lo stato di una sessione nuova.</summary>
    Negotiating,
    /// <summary>Handshake concluso: il canale è cifrato.</summary>
    Encrypted,
    /// <summary>Il peer non ha risposto entro il timeout: si resta in chiaro.</summary>
    Plain,
}
