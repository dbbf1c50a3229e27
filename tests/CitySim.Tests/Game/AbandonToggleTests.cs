using CitySim.Buildings;
using Xunit;

namespace CitySim.Tests.Game
{
    public class AbandonToggleTests
    {
        [Fact]
        public void ADriveEasesToTheFarEndAndAPressMidwayTurnsItBack()
        {
            var t = new AbandonToggle();
            Assert.Equal(0.3f, t.Step(0.3f, 0.1f, 2.5f));
            t.Press(0.3f);
            Assert.Equal(1f, t.Target);
            float v = t.Step(0.3f, 0.5f, 2.5f);
            Assert.Equal(0.5f, v, 4);
            t.Press(v);
            Assert.Equal(0f, t.Target);
            // Zero seconds is floored, so the drive lands on its target at once and stops.
            Assert.Equal(0f, t.Step(v, 0.01f, 0f));
            Assert.False(t.Active);
        }
    }
}
