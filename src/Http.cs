namespace PritaTia
{
    // 网络调试输出目录（AppEnv.Init 设置）
    public static class Http
    {
        public static string DebugDir = "";
    }
}
