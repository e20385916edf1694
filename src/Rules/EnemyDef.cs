/*
 * Plain data records naming each monster and grouping a tier's normal, elite and boss enemies.
 */
namespace LastReliquary.Rules
{
    public sealed class EnemyDef
    {
        public string Id;
        public string Name;
        public string ArtId;
        public EnemyKind Kind;
    }

    public sealed class TierRoster
    {
        public EnemyDef[] Normal;
        public EnemyDef[] Elite;
        public EnemyDef Boss;
    }
}
