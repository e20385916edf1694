/*
 * Enemy tiers, plus a plain struct holding one enemy's combat values and rewards.
 */
namespace LastReliquary.Rules
{
    public enum EnemyKind
    {
        Normal,
        Elite,
        Boss
    }

    public struct EnemyStats
    {
        public int Hp;
        public int Damage;
        public float AttackInterval;
        public int Gold;
        public int Xp;
    }
}
