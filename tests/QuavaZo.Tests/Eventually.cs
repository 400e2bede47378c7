namespace QuavaZo.Tests;

static class Eventually
{
    /// <summary>Waits for a condition that another thread makes true.</summary>
    public static void True(Func<bool> condition, string what, int timeoutMs = 5000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > end) Assert.Fail("Не дождались: " + what);
            Thread.Sleep(20);
        }
    }
}
