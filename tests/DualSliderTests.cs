/*
 * Moves the dual slider's handles by command and checks its printed state; each test calls
 * Initialize first, after which the asserts expect min 0 and max 100.
 */
using Xunit;

public class DualSliderTests
{
    [Fact]
    public void DraggingEitherHandleStretchesTheFillBetweenThem()
    {
        Scene.Run(); // builds the scene
        App.dualSlider.Initialize();

        // In these asserts the fill is 2 units wide per value: 2×(100−30) = 140 at x 2×30 = 60,
        // then 2×(80−30) = 100.
        Assert.Contains("min 30, max 100, fill width 140 at x 60", Scene.Run("min 30"));
        Assert.Contains("min 30, max 80, fill width 100 at x 60", Scene.Run("max 80"));
    }

    [Fact]
    public void NeitherHandlePassesTheOtherAndWholeNumbersRound()
    {
        Scene.Run(); // builds the scene
        App.dualSlider.Initialize();

        Assert.Contains("min 0, max 60,", Scene.Run("max 60.4"));
        // min 70 would pass max 60, so min keeps its old value 0.
        Assert.Contains("min 0, max 60,", Scene.Run("min 70"));
        Assert.Contains("min 45, max 60,", Scene.Run("min 45", "max 30"));
        // 44.6 rounds to 45, equal to min, and is taken.
        Assert.Contains("min 45, max 45,", Scene.Run("max 44.6"));
    }
}
