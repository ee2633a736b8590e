namespace Briraria;

/// <summary>
/// Signal Message Type
/// </summary>
internal enum SignalMessageType : int
{
    /// <summary>
    /// 전화를 걸기 위한 인삿말
    /// </summary>
    Hello = 0,

    /// <summary>
    /// 세션키 교환을 위한 ECDH Public Key
    /// </summary>
    KeyExchange = 1,

    /// <summary>
    /// 자동 연결(AutoReconnect) 또는 상대 대화 연결(Invite Request)
    /// </summary>
    Connect = 2,

    /// <summary>
    /// 채팅 데이터
    /// </summary>
    Data = 3,
}
