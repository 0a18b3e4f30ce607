/*
 * Checks that the effect list survives a save and reload of the settings, and that each effect's
 * serialized name turns back into the same effect type.
 */
using System.Collections.Generic;
using System.Drawing;
using FloatingCamera.Properties;
using Xunit;

namespace FloatingCamera.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EffectsComeBackFromTheSettingsFile()
        {
            Settings.Default.Effects = new List<VideoEffect>
            {
                new RotateRightEffect(), new InvertHorizontalEffect(), new InvertVerticalEffect(), new CropEffect(0.25f, 0.125f, 0.5f, 0.75f)
            };
            // Save and then Reload, so the values checked come back from the file rather than from
            // memory.
            Settings.Default.Save();
            Settings.Default.Reload();

            List<VideoEffect> effects = Settings.Default.Effects;
            // Each effect serializes to its class name alone, yet the crop rectangle must still
            // survive the reload.
            Assert.Equal(new[] { "RotateRightEffect", "InvertHorizontalEffect", "InvertVerticalEffect", "CropEffect" }, effects.ConvertAll(effect => effect.Serialize()));
            Assert.Equal(new RectangleF(0.25f, 0.125f, 0.5f, 0.75f), ((CropEffect)effects[3]).CropRect);
        }

        [Theory]
        [InlineData(typeof(RotateRightEffect))]
        [InlineData(typeof(InvertHorizontalEffect))]
        [InlineData(typeof(InvertVerticalEffect))]
        [InlineData(typeof(CropEffect))]
        public void AnEffectsNameTurnsBackIntoThatEffect(System.Type type)
        {
            // Needs a public parameterless constructor on every listed type, CropEffect included.
            VideoEffect effect = (VideoEffect)System.Activator.CreateInstance(type);
            Assert.IsType(type, VideoEffect.Deserialize(effect.Serialize()));
        }
    }
}
