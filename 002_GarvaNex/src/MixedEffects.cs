using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarvaNex
{
    /// <summary>
    /// Photo colour correction: brightness, contrast, saturation and a red, green and blue toner,
    /// each neutral at 1, in one ps_2_0 pixel shader.
    /// </summary>
    public class MixedEffects : ShaderEffect
    {
        /// <summary>
        /// The shader's D3D9 bytecode, assembled by hand from the shader token format: each line is
        /// one instruction (opcode token with its length in bits 24-27, then destination, source
        /// and literal tokens), little-endian. Constants c0..c5 hold the six levels in .x. The
        /// colour comes premultiplied: it is divided by alpha, corrected, clamped and multiplied
        /// back, and alpha is kept.
        /// </summary>
        static readonly byte[] shaderCode =
        {
            0x00, 0x02, 0xFF, 0xFF,  // ps_2_0
            0x51, 0x00, 0x00, 0x05, 0x06, 0x00, 0x0F, 0xA0, 0x17, 0xB7, 0xD1, 0x38, 0x00, 0x00, 0x00, 0x3F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,  // def c6, 0.0001, 0.5, 0, 0
            0x51, 0x00, 0x00, 0x05, 0x07, 0x00, 0x0F, 0xA0, 0xD0, 0xB3, 0x59, 0x3E, 0x59, 0x17, 0x37, 0x3F, 0x98, 0xDD, 0x93, 0x3D, 0x00, 0x00, 0x00, 0x00,  // def c7, 0.2126, 0.7152, 0.0722, 0
            0x1F, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x03, 0xB0,  // dcl t0.xy
            0x1F, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x90, 0x00, 0x08, 0x0F, 0xA0,  // dcl_2d s0
            0x42, 0x00, 0x00, 0x03, 0x00, 0x00, 0x0F, 0x80, 0x00, 0x00, 0xE4, 0xB0, 0x00, 0x08, 0xE4, 0xA0,  // texld r0, t0, s0
            0x0B, 0x00, 0x00, 0x03, 0x01, 0x00, 0x08, 0x80, 0x00, 0x00, 0xFF, 0x80, 0x06, 0x00, 0x00, 0xA0,  // max r1.w, r0.w, c6.x
            0x06, 0x00, 0x00, 0x02, 0x01, 0x00, 0x08, 0x80, 0x01, 0x00, 0xFF, 0x80,  // rcp r1.w, r1.w
            0x05, 0x00, 0x00, 0x03, 0x01, 0x00, 0x07, 0x80, 0x00, 0x00, 0xE4, 0x80, 0x01, 0x00, 0xFF, 0x80,  // mul r1.xyz, r0, r1.w
            0x05, 0x00, 0x00, 0x03, 0x01, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x01, 0x00, 0x00, 0xA0,  // mul r1.xyz, r1, c1.x
            0x02, 0x00, 0x00, 0x03, 0x01, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x06, 0x00, 0x55, 0xA1,  // add r1.xyz, r1, -c6.y
            0x05, 0x00, 0x00, 0x03, 0x01, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x00, 0x00, 0x00, 0xA0,  // mul r1.xyz, r1, c0.x
            0x02, 0x00, 0x00, 0x03, 0x01, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x06, 0x00, 0x55, 0xA0,  // add r1.xyz, r1, c6.y
            0x08, 0x00, 0x00, 0x03, 0x02, 0x00, 0x01, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x07, 0x00, 0xE4, 0xA0,  // dp3 r2.x, r1, c7
            0x02, 0x00, 0x00, 0x03, 0x03, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x02, 0x00, 0x00, 0x81,  // add r3.xyz, r1, -r2.x
            0x04, 0x00, 0x00, 0x04, 0x01, 0x00, 0x07, 0x80, 0x03, 0x00, 0xE4, 0x80, 0x02, 0x00, 0x00, 0xA0, 0x02, 0x00, 0x00, 0x80,  // mad r1.xyz, r3, c2.x, r2.x
            0x01, 0x00, 0x00, 0x02, 0x03, 0x00, 0x01, 0x80, 0x03, 0x00, 0x00, 0xA0,  // mov r3.x, c3.x
            0x01, 0x00, 0x00, 0x02, 0x03, 0x00, 0x02, 0x80, 0x04, 0x00, 0x00, 0xA0,  // mov r3.y, c4.x
            0x01, 0x00, 0x00, 0x02, 0x03, 0x00, 0x04, 0x80, 0x05, 0x00, 0x00, 0xA0,  // mov r3.z, c5.x
            0x05, 0x00, 0x00, 0x03, 0x01, 0x00, 0x17, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x03, 0x00, 0xE4, 0x80,  // mul_sat r1.xyz, r1, r3
            0x05, 0x00, 0x00, 0x03, 0x00, 0x00, 0x07, 0x80, 0x01, 0x00, 0xE4, 0x80, 0x00, 0x00, 0xFF, 0x80,  // mul r0.xyz, r1, r0.w
            0x01, 0x00, 0x00, 0x02, 0x00, 0x08, 0x0F, 0x80, 0x00, 0x00, 0xE4, 0x80,  // mov oC0, r0
            0xFF, 0xFF, 0x00, 0x00,  // end
        };

        static readonly PixelShader shader = CreateShader();

        static PixelShader CreateShader()
        {
            PixelShader ps = new PixelShader();
            ps.SetStreamSource(new MemoryStream(shaderCode));
            ps.Freeze();
            return ps;
        }

        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(MixedEffects), 0);
        public static readonly DependencyProperty ContrastLevelProperty = Level("ContrastLevel", 0);
        public static readonly DependencyProperty BrightnessLevelProperty = Level("BrightnessLevel", 1);
        public static readonly DependencyProperty SaturationLevelProperty = Level("SaturationLevel", 2);
        public static readonly DependencyProperty ColorTonerRedRatioProperty = Level("ColorTonerRedRatio", 3);
        public static readonly DependencyProperty ColorTonerGreenRatioProperty = Level("ColorTonerGreenRatio", 4);
        public static readonly DependencyProperty ColorTonerBlueRatioProperty = Level("ColorTonerBlueRatio", 5);

        static DependencyProperty Level(string name, int register)
        {
            return DependencyProperty.Register(name, typeof(double), typeof(MixedEffects), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(register)));
        }

        public MixedEffects()
        {
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(ContrastLevelProperty);
            UpdateShaderValue(BrightnessLevelProperty);
            UpdateShaderValue(SaturationLevelProperty);
            UpdateShaderValue(ColorTonerRedRatioProperty);
            UpdateShaderValue(ColorTonerGreenRatioProperty);
            UpdateShaderValue(ColorTonerBlueRatioProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public double ContrastLevel
        {
            get { return (double)GetValue(ContrastLevelProperty); }
            set { SetValue(ContrastLevelProperty, value); }
        }

        public double BrightnessLevel
        {
            get { return (double)GetValue(BrightnessLevelProperty); }
            set { SetValue(BrightnessLevelProperty, value); }
        }

        public double SaturationLevel
        {
            get { return (double)GetValue(SaturationLevelProperty); }
            set { SetValue(SaturationLevelProperty, value); }
        }

        public double ColorTonerRedRatio
        {
            get { return (double)GetValue(ColorTonerRedRatioProperty); }
            set { SetValue(ColorTonerRedRatioProperty, value); }
        }

        public double ColorTonerGreenRatio
        {
            get { return (double)GetValue(ColorTonerGreenRatioProperty); }
            set { SetValue(ColorTonerGreenRatioProperty, value); }
        }

        public double ColorTonerBlueRatio
        {
            get { return (double)GetValue(ColorTonerBlueRatioProperty); }
            set { SetValue(ColorTonerBlueRatioProperty, value); }
        }
    }
}
