namespace Briraria;

/* 프로토콜 */
internal static class ProtocolIds
{
    /// <summary>AES-256-GCM</summary>
    internal const ushort AesGcm = 0x0001;
    /// <summary>AES-256-CCM</summary>
    internal const ushort AesCcm = 0x0002;
    /// <summary>ChaCha20 - Poly1305</summary>
    internal const ushort ChaCha20Poly1305 = 0x0003;
    /// <summary>AES-256-CBC-HMAC-SHA256</summary>
    internal const ushort AesCbcHmacSha256 = 0x0004;
    /// <summary>AES-256-CTR-HMAC-SHA384</summary>
    internal const ushort AesCtrHmacSha384 = 0x0005;

    /// <summary>QUIC/TLS 1.3, 연결 설정 단계</summary>
    internal const ushort QuicTls = 0x0006;
    /// <summary>
    /// Cipher suite ids take 0x0001 to 0x0005, so a new suite cannot take the next number; 0x0006
    /// onward are already assigned.
    /// </summary>
    internal const ushort GoodAccount = 0x0007;
    internal const ushort ServerAccept = 0x0008;
    internal const ushort ClientInvited = 0x0009;
    internal const ushort Session = 0x000A;
    internal const ushort AutoReconnect = 0x000B;

    /// <summary>QUIC + TLS 1.3, 연결 설정 단계</summary>
    internal const ushort QuicTlsHandshake = 0x000C;

    /// <summary>Payload TLS, 연결 설정 단계</summary>
    internal const ushort TlsPayload = 0x0014;
    /// <summary>Payload ECDH, 연결 설정 단계</summary>
    internal const ushort EcdhPublicKey = 0x0015;
    /// <summary>Payload ECDHValidation, 연결 설정 단계</summary>
    internal const ushort EcdhValidation = 0x0016;

    /// <summary>AID Repository에서 상대의 좋은 계정을 불러옵니다.</summary>
    internal const ushort AccountLookup = 0x001A;
    /// <summary>AID Repository에서 상대의 좋은 계정을 회신합니다.</summary>
    internal const ushort AccountLookupReply = 0x001B;
    /// <summary>상대를 초대합니다.</summary>
    internal const ushort Invite = 0x001D;
    /// <summary>Intent Wire, 연결 설정 단계</summary>
    internal const ushort IntentWire = 0x001E;

    /// <summary>AID Repository에 계정을 요청합니다.</summary>
    internal const ushort AccountRequest = 0x0021;
    /// <summary>AID Repository에서 새 계정을 회신합니다.</summary>
    internal const ushort AccountReply = 0x0022;
    /// <summary>AID Repository에 나의 좋은 계정을 전송합니다.</summary>
    internal const ushort AccountUpload = 0x0023;

    /// <summary>
    /// Status codes share one ushort numbering with the message ids above, so a new id or status
    /// must take an unused value.
    /// </summary>
    internal const ushort Ok = 0x0024;
    internal const ushort Busy = 0x0025;
    internal const ushort NotGood = 0x0026;
    internal const ushort BadVersion = 0x0027;
    internal const ushort NotSupported = 0x0028;
    internal const ushort NotAllowed = 0x0029;
    internal const ushort BadRequest = 0x002A;
    internal const ushort BadState = 0x002B;
    internal const ushort Throttled = 0x002C;
    internal const ushort Conflict = 0x002D;
    internal const ushort TooLarge = 0x002E;
    internal const ushort Cancelled = 0x002F;
    internal const ushort RateLimited = 0x0030;
    internal const ushort InvalidInput = 0x0031;
    internal const ushort InvalidFormat = 0x0032;
    internal const ushort InvalidSignature = 0x0033;
    internal const ushort InvalidProtocol = 0x0034;
    /// <summary>
    /// 0x0035 to 0x0037 are skipped, so status values are not contiguous and cannot be derived by
    /// offset from Ok.
    /// </summary>
    internal const ushort InvalidOperation = 0x0038;
    internal const ushort InvalidCredential = 0x0039;
    /// <summary>
    /// Fatal is the highest value defined here; 0x003A to 0x003E are unassigned.
    /// </summary>
    internal const ushort Fatal = 0x003F;
}
