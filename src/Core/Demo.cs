namespace LastReliquary.Core
{
    // Demo scoping, isolated in this file. The last playable floor is the tenth floor
    // (the first tier's boss floor). A character at or past a deeper floor was sworn in
    // the full game: loading it is simply refused.
    public static class Demo
    {
        /// <summary>
        /// The first tier's boss floor.
        /// </summary>
        public const int LastZone = 10;
        public const string FullGameUrl = "https://fullgame.example";

        public const string BeyondDemo =
            "This hero has been further than the demo reaches. Continue them in the full game.";

        public static bool Allows(SaveData data)
        {
            // With the demo off, or with no data, loading is always allowed.
            if (!Enabled || data == null) return true;
            // Prefers the highest zone reached and falls back to the current zone when meta is
            // absent. Example: current floor 8 with a highest of 12 is refused.
            int deepest = data.meta != null ? data.meta.highestZone : data.zone;
            return data.zone <= LastZone && deepest <= LastZone;
        }

        // Readonly (not const) on purpose: a literal false would make everything
        // demo-gated unreachable but still compiled.
        public static readonly bool Enabled = true;
    }
}
