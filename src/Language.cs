namespace BasicModPack
{
    // The pack's languages; Lang.T reads the arrays of its table at (int)Current - 1.
    public enum Language
    {
        English,
        Chinese,
        Turkish
    }
}
