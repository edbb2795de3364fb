/*
 * Declares integer-backed enums for client platform, session mode, audio routing, hand-raise type
 * and codec mode, with explicit values that stay fixed if members are reordered.
 */
namespace Elrator.Core.Models;

public enum ClientPlatform
{
    Windows = 0,
    Android = 1
}

public enum ClassSessionMode
{
    None = 0,
    LanguageLab = 1,
    ComputerLab = 2
}

public enum AudioRoutingMode
{
    Idle = 0,
    AllCall = 1,
    Intercom = 2,
    GroupDiscussion = 3,
    MonitorStudent = 4,
    MediaBroadcast = 5,
    ModelStudent = 6
}

public enum HandRaiseType
{
    None = 0,
    VoiceHelp = 1,
    ChatHelp = 2
}

public enum AudioCodecMode
{
    OpusLowDelay = 0,
    DirectPcmLan = 1
}
