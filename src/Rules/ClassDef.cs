/*
 * Defines the three playable classes as a fixed table with base stats and four skill slots, plus a
 * lookup by ClassId. The lookup is built once from the table the first time ClassDefs is used.
 * BattleSimulation reads the hero class's Skills array by slot index 0..3.
 */
namespace LastReliquary.Rules
{
    /// <summary>
    /// A playable class.
    /// </summary>
    public sealed class ClassDef
    {
        public ClassId Id;
        public string Name;
        public string Flavor;
        public string ArtId;
        public Stats BaseStats;
        public float BaseHp;
        public float BaseDamage;
        public float BaseAttackInterval;
        public float BaseCrit, BaseDodge;
        public StatKind Primary;
        public SkillId[] Skills;     // exactly 4
    }

    public static class ClassDefs
    {
        /// <summary>
        /// Order of the entries does not matter to Get, which goes through byId.
        /// </summary>
        public static readonly ClassDef[] All = new[]
        {
            new ClassDef
            {
                Id = ClassId.Revenant,
                Name = "Revenant",
                Flavor = "Risen warrior. Heavy strikes, thick bones.",
                ArtId = "revenant",
                BaseStats = new Stats(8, 4, 2, 8, 6),
                BaseHp = 120f, BaseDamage = 12f, BaseAttackInterval = 1.10f,
                BaseCrit = 0.05f, BaseDodge = 0.03f, Primary = StatKind.Str,
                Skills = new[] { SkillId.Cleave, SkillId.WarCry, SkillId.Executioner, SkillId.IronGuard },
            },
            new ClassDef
            {
                Id = ClassId.Plaguebound,
                Name = "Plaguebound",
                Flavor = "Cursed mage. Fragile but explosive.",
                ArtId = "plaguebound",
                BaseStats = new Stats(3, 4, 10, 5, 2),
                BaseHp = 90f, BaseDamage = 16f, BaseAttackInterval = 1.30f,
                BaseCrit = 0.08f, BaseDodge = 0.04f, Primary = StatKind.Int,
                Skills = new[] { SkillId.Hex, SkillId.PlagueNova, SkillId.ManaSurge, SkillId.BloodDrain },
            },
            new ClassDef
            {
                Id = ClassId.Nightstalker,
                Name = "Nightstalker",
                Flavor = "Shadow rogue. Lightning-fast, precise.",
                ArtId = "nightstalker",
                BaseStats = new Stats(5, 10, 3, 5, 3),
                BaseHp = 100f, BaseDamage = 10f, BaseAttackInterval = 0.85f,
                BaseCrit = 0.15f, BaseDodge = 0.10f, Primary = StatKind.Dex,
                Skills = new[] { SkillId.ShadowStep, SkillId.Backstab, SkillId.PoisonStrike, SkillId.SmokeBomb },
            },
        };

        /// <summary>
        /// Built during static initialisation from All. If two entries share an Id, the later one
        /// wins.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ClassId, ClassDef> byId = BuildIndex();

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for an id not in All.
        /// </summary>
        public static ClassDef Get(ClassId id) => byId[id];

        private static System.Collections.Generic.Dictionary<ClassId, ClassDef> BuildIndex()
        {
            var d = new System.Collections.Generic.Dictionary<ClassId, ClassDef>();
            foreach (ClassDef def in All) d[def.Id] = def;
            return d;
        }
    }
}
