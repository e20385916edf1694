/*
 * Draws the battle overlay on each IMGUI pass while the GameManager on the same object is in the
 * Battle state. It reads everything from the stage's BattleSimulation and sends clicks back to
 * BattleStage: target selection, skill casts, consumables, flee and continue. OnGUI draws in this
 * order: the enemy row at the top, the hero panel bottom-left, the skill bar bottom-centre, the
 * consumable column bottom-right, the hover tooltip, and in the Result phase the outcome panel
 * over everything else. Each action button is enabled only in the phases that allow it.
 */
using LastReliquary.Battle;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    // Combat screen: enemy card, hero bars, skill bar, consumable strip and the
    // result banner. Gameplay runs in the 3D stage behind it; this is the view
    // onto the same immediate-mode simulation.
    public sealed class BattleHud : MonoBehaviour
    {
        /// <summary>
        /// Looked up on the same GameObject in Awake; OnGUI draws nothing while it is null.
        /// </summary>
        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            // Returns early unless the game is in battle and the stage has a simulation, so the
            // Draw methods below use stage and sim without null checks.
            if (game == null || game.State != GameState.Battle) return;
            BattleStage stage = game.Battle;
            BattleSimulation sim = stage.Sim;
            if (sim == null) return;

            GuiKit.Begin();
            // Depth 0 keeps this HUD beneath the challenge, demo-end and death overlays, which use
            // lower depths and so draw on top of it.
            GUI.depth = 0;
            float w = GuiKit.Width;
            float h = GuiKit.Height;

            DrawEnemies(stage, sim, w);
            DrawHero(sim, h);
            DrawSkills(stage, sim, w, h);
            DrawConsumables(stage, sim, w, h);
            // The tooltip is read after the skill and consumable buttons have been drawn, because
            // their GUIContent carries the skill or item description as the tooltip; it is shown
            // just above the skill bar.
            if (!string.IsNullOrEmpty(GUI.tooltip))
                GuiKit.Shadowed(new Rect(w / 2f - 300f, h - 94f, 600f, 20f), GUI.tooltip, GuiKit.LabelCenter, GuiKit.Muted);
            // The result panel is drawn last so it lies over every other widget.
            if (stage.Phase == BattlePhase.Result) DrawResult(stage, sim, w, h);
        }

        private void DrawEnemies(BattleStage stage, BattleSimulation sim, float w)
        {
            int count = sim.Enemies.Count;
            // Cards share the width left after a 20 px margin on each side and 8 px gaps, capped
            // at 320 px; with w = 800 and three foes each card is (800 - 40 - 16) / 3 = 248 px.
            float cardW = Mathf.Min(320f, (w - 40f - (count - 1) * 8f) / count);
            // Centres the row; in that case x = 400 - (744 + 16) / 2 = 20, which is the left
            // margin again.
            float x = w / 2f - (count * cardW + (count - 1) * 8f) / 2f;
            // Targeting, the overhead marker and the click areas are live during the intro as well
            // as the fight, while skills and consumables wait for Fighting.
            bool active = stage.Phase == BattlePhase.Fighting || stage.Phase == BattlePhase.Intro;

            for (int i = 0; i < count; i++)
            {
                EnemyState e = sim.Enemies[i];
                Rect card = new Rect(x, 12f, cardW, 64f);

                // Targeting frame behind the card; the living foes stay clickable.
                if (i == sim.TargetIndex && !e.IsDead && active)
                    GuiKit.Fill(new Rect(card.x - 2f, card.y - 2f, card.width + 4f, card.height + 4f), GuiKit.Gold);
                // The panel is drawn over the gold fill, so only a 2 px gold frame shows around
                // the targeted card.
                GuiKit.Panel(card);

                string suffix = e.Def.Kind == EnemyKind.Boss ? " <color=#fca5a5>BOSS</color>"
                              : e.Def.Kind == EnemyKind.Elite ? " <color=#fbbf24>ELITE</color>" : "";
                string name = e.IsDead ? "<color=#d8cbb8>" + e.Def.Name + " - defeated</color>" : e.Def.Name + suffix;
                // Rows of more than two cards switch the name to the small label style.
                GUI.Label(new Rect(card.x + 8f, card.y + 6f, card.width - 16f, 20f), name, count > 2 ? GuiKit.Small : GuiKit.Label);

                if (e.IsBoss && !e.IsDead)
                {
                    // The enrage countdown is rounded up to whole seconds, so 4.2 s left reads 5s,
                    // and it becomes a fixed label once the boss is enraged.
                    string enrage = e.Enraged ? "<color=#fca5a5>ENRAGED</color>" : "Enrage " + Mathf.CeilToInt(e.EnrageTimer) + "s";
                    GUI.Label(new Rect(card.xMax - 110f, card.y + 8f, 102f, 20f), enrage, GuiKit.LabelRight);
                }
                // Hp is clamped at zero for the text, so overkill damage never prints a negative
                // number.
                GuiKit.Bar(new Rect(card.x + 8f, card.y + 32f, card.width - 16f, 16f), e.HpFraction, GuiKit.HpColor,
                    Mathf.CeilToInt(Mathf.Max(0f, e.Hp)) + " / " + e.MaxHp);

                // Their swing timer in the strip under the bar; health colour while enraged.
                if (!e.IsDead)
                    GuiKit.Bar(new Rect(card.x + 8f, card.y + 51f, card.width - 16f, 6f), sim.EnemyAttackProgress(i),
                        e.Enraged ? GuiKit.HpColor : GuiKit.AttackColor);

                // This style-less, empty button covers the whole card and is drawn after the
                // card's contents, so a click anywhere on a living foe selects it.
                if (active && !e.IsDead && GUI.Button(card, GUIContent.none, GUIStyle.none))
                {
                    stage.SelectTarget(i);
                    AudioManager.Play(Sfx.UiClick);
                }
                x += cardW + 8f;
            }

            // Projects a point 0.6 units above the target's overhead anchor into GUI space to mark
            // it in the 3D view; skipped when there is no main camera or the target is dead.
            if (active && Camera.main != null && !sim.Target.IsDead)
            {
                Vector2 top = GuiKit.WorldToGui(Camera.main, stage.EnemyOverhead(sim.TargetIndex) + Vector3.up * 0.6f);
                GuiKit.Shadowed(new Rect(top.x - 20f, top.y - 12f, 40f, 24f), "\u25bc", GuiKit.FloatBig, GuiKit.Gold);
            }
            if (count > 1 && active)
                GuiKit.Shadowed(new Rect(w / 2f - 200f, 80f, 400f, 18f), "Tab or click a bar to switch target", GuiKit.LabelCenter, GuiKit.Muted);
        }

        private void DrawHero(BattleSimulation sim, float h)
        {
            Hero hero = sim.Hero;
            DerivedStats d = sim.Derived;

            Rect panel = new Rect(12f, h - 158f, 260f, 82f);
            GuiKit.Panel(panel);
            GUI.Label(new Rect(panel.x + 10f, panel.y + 6f, 240f, 20f), hero.DisplayName + "  Lv " + hero.level, GuiKit.Label);
            // Health text is rounded up, so a hero on 0.3 hp reads 1 rather than 0; the mana text
            // below is rounded down, so 49.7 reads 49.
            GuiKit.Bar(new Rect(panel.x + 10f, panel.y + 30f, panel.width - 20f, 16f), hero.hp / d.MaxHp, GuiKit.HpColor,
                Mathf.CeilToInt(hero.hp) + " / " + Mathf.CeilToInt(d.MaxHp));
            GuiKit.Bar(new Rect(panel.x + 10f, panel.y + 50f, panel.width - 20f, 13f), hero.mana / d.MaxMana, GuiKit.ManaColor,
                Mathf.FloorToInt(hero.mana) + " / " + Mathf.FloorToInt(d.MaxMana));

            // The swing bar empties once the battle is over and turns gold while the ShadowStep
            // buff is active.
            bool fighting = !sim.IsOver;
            GuiKit.Bar(new Rect(panel.x + 10f, panel.y + 68f, panel.width - 20f, 6f),
                fighting ? sim.HeroAttackProgress : 0f,
                sim.IsBuffActive(SkillId.ShadowStep) ? GuiKit.Gold : GuiKit.AttackColor);
        }

        private void DrawSkills(BattleStage stage, BattleSimulation sim, float w, float h)
        {
            const float stride = 158f;
            // Four 150 px buttons and three 8 px gaps make 624 px, so with w = 1280 the bar starts
            // at x = 328; the stride is one button plus one gap.
            float total = 4 * 150f + 3 * 8f;
            float x = w / 2f - total / 2f;
            float y = h - 70f;
            bool active = stage.Phase == BattlePhase.Fighting;

            for (int slot = 0; slot < 4; slot++)
            {
                SkillDef def = Skills.Get(sim.SkillAt(slot));
                Rect r = new Rect(x, y, 150f, 52f);
                bool unlocked = sim.Hero.IsSkillUnlocked(slot);
                float cd = sim.CooldownRemaining(slot);

                string label;
                // The label has three forms: locked with its unlock level, cooling down with
                // seconds to one decimal, or ready with its mana cost. The bracketed number counts
                // slots from 1.
                if (!unlocked) label = "<color=#d8cbb8>[" + (slot + 1) + "] " + def.Name + "\nUnlocks at Lv " + Skills.SlotUnlockLevels[slot] + "</color>";
                else if (cd > 0f) label = "[" + (slot + 1) + "] " + def.Name + "\n<color=#a1a1aa>" + cd.ToString("0.0") + "s</color>";
                else label = "[" + (slot + 1) + "] <b>" + def.Name + "</b>\n<color=#93c5fd>" + def.ManaCost + " mana</color>";

                bool was = GUI.enabled;
                // Whether the button can be clicked comes from sim.CanCast and only in the
                // Fighting phase, while the label is chosen from unlock and cooldown alone. The
                // earlier GUI.enabled is restored afterwards so later widgets are unaffected.
                GUI.enabled = active && sim.CanCast(slot);
                if (GUI.Button(r, new GUIContent(label, def.Description), GuiKit.Button)) stage.CastSkill(slot);
                GUI.enabled = was;

                if (unlocked && cd > 0f)
                    GuiKit.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(cd / def.Cooldown), 3f), GuiKit.ManaColor);
                // A gold strip along the bottom marks a skill whose buff is running.
                if (sim.IsBuffActive(def.Id)) GuiKit.Fill(new Rect(r.x, r.yMax - 3f, r.width, 3f), GuiKit.Gold);
                x += stride;
            }

            // Flee is offered only in battles without a boss; otherwise a note is drawn in its
            // place.
            if (!sim.HasBoss)
            {
                bool was = GUI.enabled;
                GUI.enabled = active;
                if (GUI.Button(new Rect(w - 112f, h - 52f, 100f, 34f), "Flee [F]", GuiKit.Button)) stage.Flee();
                GUI.enabled = was;
            }
            else
            {
                GuiKit.Shadowed(new Rect(w - 212f, h - 44f, 200f, 20f), "No escape from a boss", GuiKit.LabelRight, GuiKit.Muted);
            }
        }

        private void DrawConsumables(BattleStage stage, BattleSimulation sim, float w, float h)
        {
            int n = Consumables.All.Length;
            const float bw = 170f, bh = 32f;
            const float col = bw + 12f;
            // The column is stacked upwards so it ends above the skill bar; with h = 720 and four
            // items, top = 720 - 78 - 144 = 498 and the last button ends at 638.
            float top = h - 78f - n * (bh + 4f);

            bool active = stage.Phase == BattlePhase.Fighting;
            for (int i = 0; i < n; i++)
            {
                ConsumableDef def = Consumables.All[i];
                int count = Consumables.Count(sim.Hero, def.Id);
                // Outside the Fighting phase the reason lookup is skipped; a non-empty reason is
                // appended to the tooltip in brackets.
                string blocked = active ? sim.CannotUse(def) : "";
                // Numbering starts at 5, after the four skill slots.
                string label = "[" + (i + 5) + "] " + def.Name + "  <color=#fcd34d>x" + count + "</color>";
                string tip = def.Description + (string.IsNullOrEmpty(blocked) ? "" : "  (" + blocked + ")");

                bool was = GUI.enabled;
                // Enabled only while fighting and only when CannotUse returned null.
                GUI.enabled = active && blocked == null;
                if (GUI.Button(new Rect(w - col, top, bw, bh), new GUIContent(label, tip), GuiKit.Button))
                    stage.UseConsumable(i);
                GUI.enabled = was;

                top += bh + 4f;
            }

            string timed = "";
            if (sim.HealOverTimeRemaining > 0f) timed += "<color=#86efac>Healing " + Mathf.CeilToInt(sim.HealOverTimeRemaining) + "s</color>   ";
            if (sim.ManaOverTimeRemaining > 0f) timed += "<color=#93c5fd>Mana " + Mathf.CeilToInt(sim.ManaOverTimeRemaining) + "s</color>   ";
            if (sim.CooldownResetUsed) timed += "<color=#d8cbb8>Hourglass used</color>";
            // The status line lists running heal and mana over-time effects, with seconds rounded
            // up, and the simulation's cooldown-reset flag; nothing is drawn when none of them
            // apply.
            if (timed.Length > 0)
                GuiKit.Shadowed(new Rect(12f, h - 180f, 400f, 20f), timed, GuiKit.Small, Color.white);
        }

        private void DrawResult(BattleStage stage, BattleSimulation sim, float w, float h)
        {
            bool victory = sim.Outcome == BattleOutcome.Victory;
            // Drops are counted only on a victory with rewards present, and only to size the
            // panel.
            int dropCount = victory && stage.Rewards != null ? stage.Rewards.Drops.Count : 0;
            // The base height fits one drop line and each further drop adds 20 px, so three drops
            // give 190 + 40 = 230.
            float panelH = 190f + Mathf.Max(0, dropCount - 1) * 20f;
            // The panel is centred and then raised by 20 px.
            Rect panel = new Rect(w / 2f - 230f, h / 2f - panelH / 2f - 20f, 460f, panelH);
            GuiKit.Panel(panel);

            GuiKit.Shadowed(new Rect(panel.x, panel.y + 10f, panel.width, 30f), victory ? "VICTORY" : "DEFEAT", GuiKit.Title, victory ? GuiKit.Gold : GuiKit.HpColor);

            string body;
            if (victory && stage.Rewards != null)
            {
                RewardSummary r = stage.Rewards;
                // The foe-count line appears only for fights with more than one enemy.
                string foes = sim.Enemies.Count > 1 ? sim.Enemies.Count + " foes defeated\n" : "";
                body = foes + "<color=#fcd34d>+" + r.Gold + " gold</color>     +" + r.Xp + " XP";
                if (r.LevelsGained > 0) body += "\n<color=#6ee7b7>LEVEL UP! You are level " + sim.Hero.level + "</color>";
                foreach (Rules.Item drop in r.Drops)
                    body += "\nFound: " + RarityColors.Tint(drop.name, drop.rarity)
                            + "  <color=#a1a1aa>(" + drop.RarityName + " " + drop.slot + ", ilvl " + drop.ilvl + ")</color>";
            }
            else
            {
                body = "You fall in the dark.\nYou'll wake at this floor's entrance, fully healed.";
            }
            GUI.Label(new Rect(panel.x + 20f, panel.y + 50f, panel.width - 40f, panel.height - 100f), body, GuiKit.LabelCenter);

            bool was = GUI.enabled;
            // Continue stays greyed until the stage reports CanContinue, and the prior enabled
            // state is put back afterwards.
            GUI.enabled = stage.CanContinue;
            if (GUI.Button(new Rect(panel.center.x - 80f, panel.yMax - 44f, 160f, 32f), "Continue [Space]", GuiKit.Button))
                stage.Continue();
            GUI.enabled = was;
        }
    }
}
