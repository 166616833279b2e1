/*
 * Fills three text blocks from constructor arguments, wrapping the phase in a fixed sentence.
 */
using System.Windows.Controls;

namespace ElneNor.App.Views.Pages;

/// <summary>
/// Generic placeholder for pages that are not built yet. It shows a title, a
/// subtitle and the phase in which the page is built.
/// </summary>
public partial class PlaceholderPage : UserControl
{
    public PlaceholderPage(string title, string subtitle, string phase)
    {
        // Runs first because it creates the named text blocks set below.
        InitializeComponent();
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        PhaseText.Text = "This page is built in phase " + phase + ".";
    }
}
