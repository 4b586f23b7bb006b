// Stand-in for Bannerlord's API (TaleWorlds.Core), written from this mod's calls.
namespace TaleWorlds.Core
{
    /// <summary>
    /// Bannerlord's also has None and NumSides members.
    /// </summary>
    public enum BattleSideEnum
    {
        Defender,
        Attacker
    }

    public enum EquipmentIndex
    {
        WeaponItemBeginSlot = 0,
        Weapon0 = 0,
        Weapon1,
        Weapon2,
        Weapon3,
        NumAllWeaponSlots
    }

    public class BasicCharacterObject
    {
        public bool IsRanged { get; set; }
    }

    public class ItemObject
    {
        public ItemObject(bool isAmmo) { IsAmmo = isAmmo; }
        public bool IsAmmo { get; }
    }
}
