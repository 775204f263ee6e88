/*
 * Declares the equipment categories and the white or blue stone kinds.
 */
using Legacy_Clientless.Models;

namespace AlchemyOnly_Clientless
{
    internal enum AlchemyItemCategory { Weapon, Protector, Shield, Accessory }
    internal enum StoneKind { White, Blue }
}
