namespace Utilities
{
    public enum BlockType
    {
        DRIVER,
        CLASSDRIVER
    }
}
