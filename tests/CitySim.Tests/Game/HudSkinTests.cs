/*
 * Checks that the HUD layout loaded by HudSkin is usable. The frame's rail, block and bar must
 * have sizes, the pieces must fit where the screens place them, every tool group needs a menu
 * whose rows fit its pane, and the named parts must exist.
 */
using CitySim.Hud;
using CitySim.UiMock;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class HudSkinTests
    {
        [Fact]
        public void TheHudLayoutParsesWithAMenuForEveryToolGroupAndThePiecesTheScreensDraw()
        {
            Assert.True(HudSkin.Ready);
            var f = HudSkin.Layout.frame;
            // A zero here would mean a missing or misread section of the layout.
            Assert.True(f.rail.button > 0 && f.block.size > 0 && f.bar.height > 0);
            // The rail's buttons end above its separator, which sits above the minimap block.
            Assert.True(f.rail.first_button_top + UiFrameData.Groups.Length * f.rail.pitch <= f.rail.separator_y);
            Assert.True(f.rail.separator_y < f.block.top);
            foreach (var g in UiFrameData.Groups)
            {
                // Menus are looked up by group id and must carry the group's name.
                var menu = HudSkin.Menu(g.Id);
                Assert.NotNull(menu);
                Assert.Equal(g.Name, menu.name);
                // Every tool row lies inside the pane.
                Assert.True(menu.rows.first_top + g.Tools.Length * menu.rows.pitch <= menu.pane.y + menu.pane.h);
            }
            // Each named part must be present in the skin.
            foreach (var name in new[] { "well", "well_locked", "panel", "panel_s", "pill_gold", "pill_white", "pill_red",
                                         "fill_pill", "track16", "toggle_on", "toggle_off", "knob", "round4" })
                Assert.NotNull(HudSkin.Part(name));
        }
    }
}
