/*
 * Byte codes for incoming message kinds, 0 to 23. Each value is written out, so reordering the
 * members cannot renumber them.
 */
namespace Room
{
    public enum ReceiveMessageType : byte
    {
        Join = 0,
        MovePlayer = 1,
        Reconnect = 2,
        GetPing = 3,
        PlayerAnimation = 4,
        MobAnimation = 5,
        PlayerTool = 6,
        NoMovePlayer = 7,
        CreateBullet = 8,
        EnvironmentDamage = 9,
        MobDamage = 10,
        PlayerDamage = 11,
        AddExperience = 12,
        ChatMessage = 13,
        BuildingDamage = 14,
        PlayerHeal = 15,
        CreateBuilding = 16,
        PlayerRespawn = 17,
        AcceptClan = 18,
        JoinClan = 19,
        LeaveClan = 20,
        CreateClan = 21,
        DestroyClan = 22,
        ChangeAbilitys = 23
    }
}
