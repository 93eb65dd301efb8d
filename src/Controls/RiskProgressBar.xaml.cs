/*
 * Draws a 0–100 risk probability as a colored bar with percent and level labels. Both Value
 * changes and control resizes run UpdateVisuals, which clamps the value, gets the level and its
 * hex color from RtraConstants, and scales the fill to the current width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lannotix.client.windows.Models.Rtra;

namespace lannotix.client.windows.Controls;

/// <summary>
/// Barra de progreso para visualizar probabilidad de descontrol RTRA
/// Colores dinámicos basados en ProbabilityLevel
/// </summary>
public partial class RiskProgressBar : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(int),
            typeof(RiskProgressBar),
            new PropertyMetadata(0, OnValueChanged));

    /// <summary>
    /// Probabilidad de descontrol RTRA (0-100%)
    /// </summary>
    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public RiskProgressBar()
    {
        InitializeComponent();
        // The fill width depends on ActualWidth, which is zero before layout, so the bar must be
        // recomputed on every resize.
        SizeChanged += (s, e) => UpdateVisuals();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (RiskProgressBar)d;
        control.UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        // Out-of-range values are clamped, so 130 shows as 100% and -5 as 0%.
        var probability = Math.Clamp(Value, 0, 100);
        var level = RtraConstants.GetProbabilityLevel(probability);
        var colorHex = RtraConstants.GetRiskColor(level);

        // Actualizar texto
        ValueText.Text = $"{probability}%";
        LevelText.Text = level.ToString();

        // Actualizar color
        FillBrush.Color = (Color)ColorConverter.ConvertFromString(colorHex);

        // Actualizar ancho de barra
        if (ActualWidth > 0)
        {
            // With an ActualWidth of 200 and a probability of 40, the fill is 200 × 0.4 = 80.
            FillBar.Width = ActualWidth * (probability / 100.0);
        }
    }
}
