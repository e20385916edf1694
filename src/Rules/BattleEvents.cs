/*
 * Describes one battle step for the screen layer and pays out a finished battle. Grant derives the
 * hero's stats for the zone once, then goes through every enemy, adding up gold and XP and rolling
 * item drops. Each dropped item goes into the hero's inventory straight away. Gold and XP are
 * applied to the hero only after the loop, and the returned summary records everything granted.
 */
namespace LastReliquary.Rules
{
    // What the screen layer wants to know about a step of a battle.
    public struct BattleEvent
    {
        public BattleEventType Type;
        public int Amount;        // battle-log damage/heal
        public bool Crit;
        public string Text;       // log text when the screen would not otherwise know it
        public bool FromSkill;
        public int Enemy;
        public SkillId Skill;

        /// <summary>
        /// Fields not passed in keep their defaults: Enemy is -1 unless an index is given, and
        /// Skill is left at its default value.
        /// </summary>
        public static BattleEvent Of(BattleEventType type, int amount = 0, bool crit = false, string text = null, bool fromSkill = false, int enemy = -1)
        {
            return new BattleEvent { Type = type, Amount = amount, Crit = crit, Text = text, FromSkill = fromSkill, Enemy = enemy };
        }
    }

    public sealed class RewardSummary
    {
        public int Gold;
        public int Xp;
        public int LevelsGained;
        public readonly System.Collections.Generic.List<Item> Drops = new System.Collections.Generic.List<Item>();
    }

    public static class BattleRewards
    {
        public static RewardSummary Grant(Hero hero, System.Collections.Generic.IList<EnemyState> enemies, int zone)
        {
            DerivedStats d = hero.Derive(zone);
            var summary = new RewardSummary();
            foreach (EnemyState e in enemies)
            {
                // Gold is scaled by the GoldMult multiplier, while XP is raised by XpFind as a
                // percentage. With XpReward 20 and XpFind 50, the XP is 20 * 1.5 = 30 before
                // GameRandom.Round.
                summary.Gold += GameRandom.Round(e.GoldReward * d.GoldMult);
                summary.Xp += GameRandom.Round(e.XpReward * (1f + d.XpFind / 100f));

                // MagicFind raises the kind's base drop chance by a percentage, and the result is
                // capped at 1 so it stays a probability.
                float chance = System.Math.Min(1f, Enemies.BaseDropChance(e.Def.Kind) * (1f + d.MagicFind / 100f));
                // Each full 100 MagicFind adds one item level. In zone 4 with MagicFind 250 and no
                // bonus, the level is 4 + 2 = 6.
                int ilvl = zone + (int)System.Math.Floor(d.MagicFind / 100f) + e.ItemLevelBonus;
                // Bosses drop at least rarity 3. Other enemies use their own MinRarity, with -1 as
                // the floor.
                int minRarity = System.Math.Max(e.IsBoss ? 3 : -1, e.MinRarity);

                // At most one roll depends on chance; BonusDrops adds that many rolls that always
                // happen.
                int rolls = (GameRandom.Value() < chance ? 1 : 0) + e.BonusDrops;
                for (int i = 0; i < rolls; i++)
                {
                    Item item = ItemRoller.Roll(ItemRoller.RandomSlot(), ilvl, minRarity);
                    hero.inventory.Add(item);
                    summary.Drops.Add(item);
                }
            }

            // Gold and XP are applied once, after every enemy has been counted, so GainXp sees the
            // whole battle's total in a single call.
            hero.gold += summary.Gold;
            summary.LevelsGained = hero.GainXp(summary.Xp);
            return summary;
        }
    }
}
