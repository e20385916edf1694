/*
 * Animation clips a character can play, each loaded from a same-named sheet.
 */
namespace LastReliquary.Art
{
    public enum AnimKind
    {
        Idle,
        Walk,
        Attack,
        Hurt,
        Die
    }
}
