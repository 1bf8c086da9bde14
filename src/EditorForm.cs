namespace PritaTia
{
    // 编辑器的吹法常量（谱面 HNote.Mod 用）
    public static class EditorForm
    {
        public const int ModNone = 0, ModDown = 1, ModHalf = 2, ModUp = 3, ModDownHalf = 4, ModUpHalf = 5;
    }
}
