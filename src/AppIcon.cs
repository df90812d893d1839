namespace JumpKeys;

// The program's own icon: the letters JK on a rounded square.
static class AppIcon
{
    public static Icon Make()
    {
        using var bmp = new TextIconSpec { Letters = "JK" }.Draw(32, null);
        return Icon.FromHandle(bmp.GetHicon());
    }
}
