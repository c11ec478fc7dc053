/*
 * Byte codes for outgoing message kinds, 0 to 32, each given explicitly. A kind named in both
 * enums can have different numbers here and in ReceiveMessageType: ChatMessage is 15 here and 13
 * there. Converting one enum to the other by value therefore gives the wrong kind.
 */
namespace Room
{
    public enum SendMessageType : byte
    {
        Join = 0,
        ObjectsMove = 1,
        UserCreate = 2,
        PlayerDisconnect = 3,
        GlobalMessage = 4,
        Reconnect = 5,
        GetPing = 6,
        PlayerAnimation = 7,
        MobAnimation = 8,
        PlayerTool = 9,
        Bullet = 10,
        EnviromentDamage = 11,
        MobDamage = 12,
        PlayerDamage = 13,
        AddExperience = 14,
        ChatMessage = 15,
        BuildDamage = 16,
        PlayerHeal = 17,
        CreateBuilding = 18,
        PlayerRespawn = 19,
        AcceptClan = 20,
        ListenerUpdate = 21,
        JoinClan = 22,
        LeaveClan = 23,
        CreateClan = 24,
        DestroyClan = 25,
        ChangeAbilitys = 26,
        MobRPC = 27,
        Spawn = 28,
        EnvSpawn = 29,
        StatueSpawn = 30,
        StatueActive = 31,
        StatueDestroy = 32
    }
}
