/*
 * Two templated controls that animate named template parts in code. Radar spins its "sweep" part
 * continuously and makes parts "r1" to "r3" grow and fade repeatedly, staggered so the rings pulse
 * one after another; Spinner spins its "arc" part. Both build their animations through Radar.Loop,
 * and any part missing from the template is skipped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TorvaLin.UI.Controls;

/// <summary>Radar 3D ("Cyber Sonar"): anillo + 3 pulsos + barrido.</summary>
public sealed class Radar : ContentControl
{
    public Radar() // estilo en generic.xaml
    {
        SetResourceReference(StyleProperty, typeof(Radar));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Barrido: giro infinito 0→360
        if (GetTemplateChild("sweep") is UIElement sweep)
        {
            // A new transform is created on each template application and replaces whatever render
            // transform the part had.
            var rt = new RotateTransform();
            sweep.RenderTransform = rt;
            rt.BeginAnimation(RotateTransform.AngleProperty, Loop(0, 360, 3.0));
        }
        // Pulsos: escala 0.25→1 + opacidad 0.9→0, duración 3s, desfase 0s/1s/2s
        for (int i = 1; i <= 3; i++)
        {
            if (GetTemplateChild("r" + i) is not UIElement ring) continue;
            // Ring i starts i-1 seconds late, so within each 3-second cycle rings 1, 2 and 3 begin
            // at 0, 1 and 2 seconds.
            var begin = TimeSpan.FromSeconds(i - 1);
            var st = new System.Windows.Media.ScaleTransform(0.25, 0.25);
            ring.RenderTransform = st;
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Loop(0.25, 1, 3.0, begin));
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Loop(0.25, 1, 3.0, begin));
            ring.BeginAnimation(UIElement.OpacityProperty, Loop(0.9, 0, 3.0, begin));
        }
    }

    /// <summary>
    /// Builds an animation from from to to over the given seconds that repeats forever, starting
    /// after begin, or at once when begin is null.
    /// </summary>
    internal static DoubleAnimation Loop(double from, double to, double seconds, TimeSpan? begin = null) => new(from, to, TimeSpan.FromSeconds(seconds))
    {
        RepeatBehavior = RepeatBehavior.Forever,
        BeginTime = begin ?? TimeSpan.Zero
    };
}

/// <summary>Spinner de arco: giro infinito de 0.9s.</summary>
public sealed class Spinner : System.Windows.Controls.Control
{
    public Spinner() // estilo en generic.xaml
    {
        SetResourceReference(StyleProperty, typeof(Spinner));
    }
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("arc") is UIElement arc)
        {
            var rt = new RotateTransform();
            arc.RenderTransform = rt;
            rt.BeginAnimation(RotateTransform.AngleProperty, Radar.Loop(0, 360, 0.9));
        }
    }
}
