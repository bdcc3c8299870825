using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RentaZa.Panel;

/// <summary>
/// Keskinleştirme efekti (WPF piksel gölgelendiricisi). Derlenmiş shader
/// uygulama kaynaklarından yüklenir; Amount, StepX ve StepY shader sabitlerine aktarılır.
/// </summary>
public sealed class SharpenEffect : ShaderEffect
{
	/// <summary>Gömülü derlenmiş shader (Shaders/Sharpen.ps).</summary>
	private static readonly PixelShader Shader = new()
	{
		UriSource = new Uri("pack://application:,,,/RentaZa;component/Shaders/Sharpen.ps", UriKind.Absolute),
	};

	public SharpenEffect()
	{
		// Constant callbacks fire only on change, so these calls push the default values into the
		// shader registers before any property is set.
		PixelShader = Shader;
		UpdateShaderValue(InputProperty);
		UpdateShaderValue(AmountProperty);
		UpdateShaderValue(StepXProperty);
		UpdateShaderValue(StepYProperty);
	}

	/// <summary>Kaynak görünüm fırçası (ss0).</summary>
	public Brush Input
	{
		get => (Brush)GetValue(InputProperty);
		set => SetValue(InputProperty, value);
	}

	/// <summary>Keskinlik oranı (varsayılan 0.6).</summary>
	public double Amount
	{
		get => (double)GetValue(AmountProperty);
		set => SetValue(AmountProperty, value);
	}

	/// <summary>Dokunel adımı X (1 / genişlik px).</summary>
	public double StepX
	{
		get => (double)GetValue(StepXProperty);
		set => SetValue(StepXProperty, value);
	}

	/// <summary>Dokunel adımı Y (1 / yükseklik px).</summary>
	public double StepY
	{
		get => (double)GetValue(StepYProperty);
		set => SetValue(StepYProperty, value);
	}

	/// <summary>
	/// Sampler register 0 is the ss0 input the shader reads.
	/// </summary>
	public static readonly DependencyProperty InputProperty =
		RegisterPixelShaderSamplerProperty("Input", typeof(SharpenEffect), 0);

	public static readonly DependencyProperty AmountProperty =
		DependencyProperty.Register("Amount", typeof(double), typeof(SharpenEffect),
			new UIPropertyMetadata(0.6, PixelShaderConstantCallback(0)));

	/// <summary>
	/// Register c1; the default 1/720 ≈ 0.00139 is one texel step across a 720-pixel-wide source.
	/// </summary>
	public static readonly DependencyProperty StepXProperty =
		DependencyProperty.Register("StepX", typeof(double), typeof(SharpenEffect),
			new UIPropertyMetadata(1.0 / 720.0, PixelShaderConstantCallback(1)));

	/// <summary>
	/// Register c2; the default 1/405 ≈ 0.00247 is one texel step down a 405-pixel-tall source.
	/// </summary>
	public static readonly DependencyProperty StepYProperty =
		DependencyProperty.Register("StepY", typeof(double), typeof(SharpenEffect),
			new UIPropertyMetadata(1.0 / 405.0, PixelShaderConstantCallback(2)));
}
