/*
 * Keeps the designer's property inspector and the selected widget in step in both directions.
 * LoadProps copies Primary's settings into the inspector controls. OnPropChanged, the shared
 * change handler, reads the controls back into the widget and redraws it. The _loadingProps flag
 * joins the two: it is raised whenever code writes to a control, so the change events raised by
 * those writes return at once instead of pushing half-loaded values back into the widget. Font
 * size and both colours spread to every widget in _selection, while the other fields only touch
 * Primary.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using ElneNor.Core.Models;

namespace ElneNor.App.Designer;

public partial class DesignerWindow
{
	private void LoadProps()
	{
		var w = Primary;
		if (w is null) return;
		// Every control written below would otherwise fire OnPropChanged and write a partly loaded
		// state back into w, so the flag stays up until the last control is filled.
		_loadingProps = true;

		// Type
		foreach (ComboBoxItem it in PropType.Items)
			if ((string)it.Tag == w.Type) { PropType.SelectedItem = it; break; }

		PropLabel.Text = w.Label;
		PropSensor.SelectedValue = w.SensorId;
		PropShowUnit.IsChecked = w.ShowUnit;

		// Unit position / size / color
		foreach (ComboBoxItem it in PropUnitPosition.Items)
			if (string.Equals((string)it.Tag, w.UnitPosition, StringComparison.OrdinalIgnoreCase))
			{ PropUnitPosition.SelectedItem = it; break; }

		// A size of zero or less shows as 10. Only the slider is clamped to 6–72, so a UnitSize of
		// 100 puts the slider at 72 while the box shows 100.
		PropUnitSize.Value   = Math.Clamp(w.UnitSize <= 0 ? 10 : w.UnitSize, 6, 72);
		PropUnitSizeBox.Text = (w.UnitSize <= 0 ? 10 : w.UnitSize).ToString("0.#", CultureInfo.InvariantCulture);

		// Unit color — typed hex field + swatch dropdown
		PropUnitColorHex.Text = w.UnitColor ?? "";
		// Cleared first so a colour that matches no swatch, such as a typed hex value, leaves the
		// dropdown empty instead of keeping the previous widget's swatch.
		PropUnitColor.SelectedItem = null;
		foreach (ComboBoxItem it in PropUnitColor.Items)
			if (string.Equals((string)it.Content, w.UnitColor, StringComparison.OrdinalIgnoreCase))
			{ PropUnitColor.SelectedItem = it; break; }

		// Appearance
		PropSizeBox.Text = w.FontSize.ToString(CultureInfo.InvariantCulture);
		// An empty or whitespace family shows the layout-wide font family instead.
		PropFont.SelectedItem = string.IsNullOrWhiteSpace(w.FontFamily) ? _profile.Layout.FontFamily : w.FontFamily;

		// Font style — match by "Weight|Style".
		var currentStyle = w.FontWeight + "|" + w.FontStyle;
		// Tags hold the weight and the style joined by a bar, compared without regard to case; if
		// no tag matches, the previous selection stays.
		foreach (ComboBoxItem it in PropFontStyle.Items)
			if (string.Equals((string)it.Tag, currentStyle, StringComparison.OrdinalIgnoreCase))
			{ PropFontStyle.SelectedItem = it; break; }

		// Behaviour
		PropWidgetSize.Value = w.Size;
		PropHeight.Value = w.Height;
		PropMax.Text = w.Max.ToString(CultureInfo.InvariantCulture);
		PropRotate.IsChecked = w.Rotate;
		// Shown clamped to 0–1000 and rounded to a whole number, the same range OnPropChanged
		// applies when the box is read back.
		PropFanRpm.Text = Math.Clamp(w.FanRpm, 0, 1000).ToString("0", CultureInfo.InvariantCulture);
		PropImagePath.Text = w.ImagePath;
		// Diagonal rainbow slash
		foreach (ComboBoxItem it in PropLightShape.Items)
			if ((string)it.Tag == (w.LightShape ?? "line")) { PropLightShape.SelectedItem = it; break; }
		// Effect tags are numeric strings; a tag that fails to parse is skipped rather than
		// matched.
		foreach (ComboBoxItem it in PropLightEffect.Items)
			if (int.TryParse((string)it.Tag, out var leV) && leV == w.LightEffect)
			{ PropLightEffect.SelectedItem = it; break; }
		PropThickness.Text = w.Thickness.ToString(CultureInfo.InvariantCulture);
		PropLightSpeed.Text = w.LightSpeed.ToString(CultureInfo.InvariantCulture);
		PropLightRotation.Text = w.Rotation.ToString("0.#", CultureInfo.InvariantCulture);
		PropWpx.Text = w.Size.ToString("0.#", CultureInfo.InvariantCulture);
		PropHpx.Text = w.Height.ToString("0.#", CultureInfo.InvariantCulture);
		PropUseExtent.IsChecked = w.UseExtent;
		// With no explicit extent, the width box shows Size (at least 1). The height box shows
		// Height, or 1.5 × FontSize when Height is zero, so FontSize 20 gives 30. SyncSizeBoxes
		// uses the same fallbacks.
		PropExtentW.Text = (w.ExtentWidth > 0 ? w.ExtentWidth : System.Math.Max(1, w.Size)).ToString("0.#", CultureInfo.InvariantCulture);
		PropExtentH.Text = (w.ExtentHeight > 0 ? w.ExtentHeight : System.Math.Max(1, w.Height > 0 ? w.Height : w.FontSize * 1.5)).ToString("0.#", CultureInfo.InvariantCulture);
		foreach (ComboBoxItem it in PropGraphStyle.Items)
			if (int.TryParse((string)it.Tag, out var s) && s == w.Style)
			{ PropGraphStyle.SelectedItem = it; break; }
		PropColorHex.Text = w.Color;
		// Unlike the unit colour, this swatch match is exact and case-sensitive.
		foreach (ComboBoxItem it in PropColor.Items)
			if ((string)it.Content == w.Color)
			{ PropColor.SelectedItem = it; break; }
		PropRainbow.IsChecked = w.Rainbow;

		// Lowered before RefreshExtentAnchorButtons, which only restyles the anchor buttons from
		// Primary's extent settings.
		_loadingProps = false;
		RefreshExtentAnchorButtons();
	}

	private void OnPropChanged(object sender, System.Windows.RoutedEventArgs e)
	{
		// Returns while controls are being filled by code; this is what keeps LoadProps and the
		// other guarded writes from looping back in here.
		if (_loadingProps) return;
		var w = Primary;
		if (w is null) return;
		// Snapshots the layout before anything is written, so undo returns to the state before
		// this edit.
		PushUndo("props");

		// Font size box is shared across the whole selection.
		if (sender == PropSizeBox && double.TryParse(PropSizeBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var szAll) && szAll is >= 6 and <= 200)
		{
			// Only a value in 6–200 gets here. An out-of-range entry falls through to the
			// per-widget check below, which rejects it with the same range.
			foreach (var a in _selection) a.FontSize = szAll;
			foreach (var lb in _selection) RefreshBlock(lb);
			RefreshLayerList();
			// Returning here means a font-size edit writes no other field.
			return;
		}

		w.Label     = PropLabel.Text;
		// Bind a sensor only when one is selected.
		if (PropSensor.SelectedValue is string sid) w.SensorId = sid;
		w.ShowUnit  = PropShowUnit.IsChecked == true;
		if (PropUnitPosition.SelectedItem is ComboBoxItem unitPos) w.UnitPosition = (string)unitPos.Tag;

		// Unit-size slider + number box share the same value; the box only
		// applies a valid in-range value.
		if (sender == PropUnitSizeBox &&
			double.TryParse(PropUnitSizeBox.Text, NumberStyles.Any,
				CultureInfo.InvariantCulture, out var us) && us >= 4 && us <= 200)
		{
			// The slider is written under the flag so its own change event cannot re-enter and
			// overwrite the box. It clamps to 6–72, so a typed 4 is stored as 4 while the slider
			// shows 6.
			w.UnitSize = us;
			_loadingProps = true;
			PropUnitSize.Value = Math.Clamp(us, 6, 72);
			_loadingProps = false;
		}
		else if (sender == PropUnitSize)
		{
			// On the slider path the box is refreshed to match, with at most one decimal.
			w.UnitSize = PropUnitSize.Value;
			_loadingProps = true;
			PropUnitSizeBox.Text = w.UnitSize.ToString("0.#", CultureInfo.InvariantCulture);
			_loadingProps = false;
		}

		// Unit color — resolve from the dropdown swatch or the hex field.
		string? unitColorResolved = null;
		if (sender == PropUnitColor)
		{
			if (PropUnitColor.SelectedItem is ComboBoxItem ucSel)
			{
				unitColorResolved = (string)ucSel.Content!;
				_loadingProps = true;
				// Written under the flag so the hex box's change event does not resolve the colour
				// a second time.
				PropUnitColorHex.Text = unitColorResolved;
				_loadingProps = false;
			}
		}
		if (sender == PropUnitColorHex)
		{
			var t = PropUnitColorHex.Text.Trim();
			// Accepts an empty field, which clears the unit colour, or text that starts with # and
			// is 4 or 7 characters long. A half-typed value such as #12 is ignored until it is
			// complete.
			if (t.Length == 0 || (t.StartsWith('#') && (t.Length == 7 || t.Length == 4)))
				unitColorResolved = t;
		}
		if (unitColorResolved != null)
		{
			// Applies to the whole selection and then returns, so a unit-colour change writes none
			// of the fields below.
			foreach (var a in _selection) a.UnitColor = unitColorResolved;
			foreach (var a in _selection) RefreshBlock(a);
			RefreshLayerList();
			LayoutChangedLive?.Invoke(_profile.Layout);
			return;
		}

		// Parse font size — only a valid in-range value is applied.
		if (double.TryParse(PropSizeBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var sz) && sz is >= 6 and <= 200)
			w.FontSize = sz;

		// Width / height boxes, then the sliders.
		if (sender == PropWpx && double.TryParse(PropWpx.Text, NumberStyles.Any,
				CultureInfo.InvariantCulture, out var wp) && wp >= 1)
		{
			w.Size = wp;
		}
		else if (sender == PropHpx && double.TryParse(PropHpx.Text, NumberStyles.Any,
				CultureInfo.InvariantCulture, out var hp) && hp >= 0)
		{
			w.Height = hp;
		}
		else if (sender == PropWidgetSize) w.Size = PropWidgetSize.Value;
		else if (sender == PropHeight) w.Height = PropHeight.Value;
		// Only a positive number is stored, so 0 or a negative entry keeps the old maximum.
		if (double.TryParse(PropMax.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mx) && mx > 0) w.Max = mx;
		// Per-widget RPM for a Fan, clamped to 0–1000.
		w.Rotate = PropRotate.IsChecked == true;
		if (double.TryParse(PropFanRpm.Text, NumberStyles.Any,
			CultureInfo.InvariantCulture, out var fanRpm))
			w.FanRpm = Math.Clamp(fanRpm, 0, 1000);
		w.Rainbow = PropRainbow.IsChecked == true;
		// Graph's own extent.
		w.UseExtent = PropUseExtent.IsChecked == true;
		// Extent sizes below 1 are ignored, not clamped.
		if (double.TryParse(PropExtentW.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var exw) && exw >= 1) w.ExtentWidth = exw;
		if (double.TryParse(PropExtentH.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var exh) && exh >= 1) w.ExtentHeight = exh;
		// Diagonal rainbow slash — shape + intensity knobs.
		if (PropLightShape.SelectedItem is ComboBoxItem lsp) w.LightShape = (string)lsp.Tag!;
		if (PropLightEffect.SelectedItem is ComboBoxItem lep && int.TryParse((string)lep.Tag!, out var leVal)) w.LightEffect = leVal;
		// Thickness is raised to at least 1, and speed is clamped to 0.2–3.0, so typing 5 stores
		// 3.
		if (double.TryParse(PropThickness.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var th)) w.Thickness = Math.Max(1, th);
		if (double.TryParse(PropLightSpeed.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var speed)) w.LightSpeed = Math.Clamp(speed, 0.2, 3.0);
		// The remainder keeps the sign of the input, so 370 becomes 10 and -30 stays -30.
		if (double.TryParse(PropLightRotation.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var rot)) w.Rotation = rot % 360;
		if (PropGraphStyle.SelectedItem is ComboBoxItem gs && int.TryParse((string)gs.Tag!, out var st))
			w.Style = st;

		// Resolve colour from either source.
		string? resolved = null;
		if (sender == PropColor)
		{
			if (PropColor.SelectedItem is ComboBoxItem sel)
			{
				resolved = (string)sel.Content!;
				_loadingProps = true;
				PropColorHex.Text = resolved;
				_loadingProps = false;
			}
		}
		// Unlike the unit colour, an empty field is not accepted here, so clearing the box leaves
		// the colour unchanged.
		if (sender == PropColorHex && PropColorHex.Text.StartsWith('#'))
		{
			// Only complete short or long hex values are applied.
			var t = PropColorHex.Text;
			if (t.Length == 4 || t.Length == 7)
				resolved = t;
		}
		if (resolved != null)
		{
			// Colour applies to every selected widget.
			foreach (var a in _selection) a.Color = resolved;
			foreach (var a in _selection) RefreshBlock(a);
			RefreshLayerList();
			return;
		}

		// Non-colour edits redraw only Primary, even when several widgets are selected.
		RefreshBlock(w);
	}
}
