namespace IxtaVio
{
    public enum BorderStyle
    {
        On
    }
}
