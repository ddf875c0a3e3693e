namespace LorleVo.Services.Logs;

// SKELETON
public static class SampleLogs
{
    public static void WritePair(string dir) => throw new NotImplementedException();
}
