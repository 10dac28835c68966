/*
 * Palette and factory for the dark WinForms look. It holds fixed colors and a rainbow palette from
 * which four-color translucent gradients are built. It makes bold half-point fonts and builds
 * buttons, cards, labels and flow panels. Gradients are seeded by hashing text or from control
 * size, so the same label or size always gets the same colors. ApplyToTree walks an existing
 * control tree to recolor it, make its fonts bold and fill in missing border gradients, and
 * ScaleFonts resizes every font in a tree once. Fonts made here are tracked in a weak table, so
 * code that replaces one of them can dispose it, while fonts made elsewhere are left alone.
 */
using System.Drawing.Drawing2D;
using System.Linq;

namespace SyleVia.UI;

public static class Theme
{
    /// <summary>
    /// Native DWM call used by EnableDarkTitleBar; it returns an HRESULT, where zero means success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static readonly Color Background = Color.FromArgb(7, 10, 16);
    public static readonly Color Surface = Color.FromArgb(14, 20, 30);
    public static readonly Color SurfaceRaised = Color.FromArgb(22, 31, 45);
    public static readonly Color Sidebar = Color.FromArgb(9, 14, 22);
    public static readonly Color Primary = Color.FromArgb(58, 126, 246);
    public static readonly Color PrimaryDark = Color.FromArgb(35, 91, 210);
    public static readonly Color PrimaryHover = Color.FromArgb(86, 155, 255);
    public static readonly Color AccentBlue = Color.FromArgb(105, 177, 255);
    public static readonly Color Accent = Color.FromArgb(178, 216, 255);
    public static readonly Color Secondary = Color.FromArgb(27, 37, 52);
    public static readonly Color Hover = Color.FromArgb(39, 54, 75);
    public static readonly Color ButtonFill = Color.FromArgb(55, 59, 67);
    public static readonly Color ButtonHover = Color.FromArgb(68, 73, 82);
    public static readonly Color ButtonPressed = Color.FromArgb(43, 47, 54);
    public static readonly Color Disabled = Color.FromArgb(29, 34, 43);
    public static readonly Color Success = Color.FromArgb(63, 207, 145);
    public static readonly Color Warning = Color.FromArgb(246, 190, 80);
    public static readonly Color Danger = Color.FromArgb(242, 105, 118);
    public static readonly Color Text = Color.FromArgb(246, 249, 255);
    public static readonly Color Muted = Color.FromArgb(174, 187, 205);
    public static readonly Color Border = Color.FromArgb(54, 72, 96);
    public static readonly Color RainbowRed = Color.FromArgb(248, 99, 126);
    public static readonly Color RainbowOrange = Color.FromArgb(251, 146, 60);
    public static readonly Color RainbowGold = Color.FromArgb(250, 204, 64);
    public static readonly Color RainbowGreen = Color.FromArgb(52, 211, 153);
    public static readonly Color RainbowCyan = Color.FromArgb(34, 211, 238);
    public static readonly Color RainbowBlue = Color.FromArgb(59, 130, 246);
    public static readonly Color RainbowViolet = Color.FromArgb(129, 140, 248);
    public static readonly Color RainbowPurple = Color.FromArgb(168, 85, 247);
    public static readonly Color RainbowPink = Color.FromArgb(244, 114, 182);
    public const string FontFamily = "Microsoft YaHei UI";
    /// <summary>
    /// Keyed by Font instance and marks fonts created by UiFont or ScaleFonts, so EnsureBoldFont
    /// and ScaleFonts know which replaced fonts they may dispose; being a weak table, it does not
    /// keep those fonts alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Font, object> OwnedFonts = new();
    private static readonly object OwnedFontMarker = new();
    /// <summary>
    /// Built once during type initialization, from the embedded resource or the fallback icon.
    /// </summary>
    public static Icon AppIcon { get; } = LoadAppIcon();
    /// <summary>
    /// Eight entries, which every seed and modulo in this class depends on; RainbowPurple is not
    /// among them. Static initializers run in text order, so this field must stay below the colors
    /// it lists.
    /// </summary>
    private static readonly Color[] RainbowPalette =
        [RainbowRed, RainbowOrange, RainbowGold, RainbowGreen, RainbowCyan, RainbowBlue, RainbowViolet, RainbowPink];

    /// <summary>
    /// Returns four consecutive palette colors starting at the offset, wrapping past the end, all
    /// with one alpha derived from the requested one.
    /// </summary>
    public static Color[] SpectrumColors(int offset = 0, int alpha = 255)
    {
        var count = RainbowPalette.Length;
        // Maps any offset, negative ones included, into 0..7: offset -3 gives (-3 + 8) % 8 = 5, so
        // the result starts at RainbowBlue.
        var start = (offset % count + count) % count;
        var boundedAlpha = Math.Clamp(alpha, 0, 255);
        // The requested alpha is toned down in three bands: 10 or 16 become the floor of 5, 112
        // becomes round(47.04) = 47, 190 becomes 137, and 255 becomes round(183.6) = 184.
        var effectiveAlpha = boundedAlpha <= 80
            ? Math.Max(5, (int)Math.Round(boundedAlpha * 0.26))
            : boundedAlpha <= 180
                ? (int)Math.Round(boundedAlpha * 0.42)
                : (int)Math.Round(boundedAlpha * 0.72);
        return Enumerable.Range(0, 4)
            .Select(index => Color.FromArgb(effectiveAlpha, RainbowPalette[(start + index) % count]))
            .ToArray();
    }

    /// <summary>
    /// The key is not consulted; the result depends only on muted.
    /// </summary>
    public static Color SpectrumText(string key, bool muted = false) =>
        muted ? Muted : Text;

    /// <summary>
    /// Maps text to a palette index in 0..7, so the same text always picks the same colors; null
    /// and empty both give 0.
    /// </summary>
    public static int StableSpectrumIndex(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return 0;
        }

        unchecked
        {
            // 32-bit FNV-1a over the UTF-16 chars; unchecked lets the multiply wrap around instead
            // of throwing.
            var hash = 2166136261u;
            foreach (var character in key)
            {
                hash ^= character;
                hash *= 16777619u;
            }

            return (int)(hash % (uint)RainbowPalette.Length);
        }
    }

    /// <summary>
    /// With no colors the brush is solid Primary, with one color it is solid in that color, and
    /// with two or more a multi-stop blend replaces the plain start-to-end gradient.
    /// </summary>
    public static LinearGradientBrush GradientBrush(RectangleF bounds, IReadOnlyList<Color> colors, float angle = 0f)
    {
        var start = colors.Count > 0 ? colors[0] : Primary;
        var end = colors.Count > 1 ? colors[^1] : start;
        var brush = new LinearGradientBrush(bounds, start, end, angle);
        if (colors.Count >= 2)
        {
            // Stops are spaced evenly from 0 to 1, as ColorBlend requires: four colors give
            // positions 0, 1/3, 2/3 and 1.
            brush.InterpolationColors = new ColorBlend
            {
                Colors = [.. colors],
                Positions = Enumerable.Range(0, colors.Count)
                    .Select(index => (float)index / (colors.Count - 1))
                    .ToArray()
            };
        }

        return brush;
    }

    /// <summary>
    /// Linear mix per channel with the amount clamped to 0..1: black to white at 0.5 gives 127.5
    /// per channel, which Math.Round turns into 128.
    /// </summary>
    private static Color Blend(Color left, Color right, float rightAmount)
    {
        var amount = Math.Clamp(rightAmount, 0f, 1f);
        return Color.FromArgb(
            (int)Math.Round(left.A + (right.A - left.A) * amount),
            (int)Math.Round(left.R + (right.R - left.R) * amount),
            (int)Math.Round(left.G + (right.G - left.G) * amount),
            (int)Math.Round(left.B + (right.B - left.B) * amount));
    }

    /// <summary>
    /// Bold is always OR-ed into the style, so no font from here is ever regular weight.
    /// </summary>
    public static Font UiFont(float size = 9.5f, FontStyle style = FontStyle.Bold)
    {
        // Rounds to the nearest half point with a floor of 7.5: 9.2 becomes 9.0, 8.1 becomes 8.0,
        // and 6.5 becomes 7.5.
        var normalized = Math.Max(7.5f, MathF.Round(size * 2f) / 2f);
        var font = new Font(FontFamily, normalized, style | FontStyle.Bold, GraphicsUnit.Point);
        // Registering the font lets EnsureBoldFont or ScaleFonts dispose it later if they replace
        // it on a control.
        OwnedFonts.Add(font, OwnedFontMarker);
        return font;
    }

    private static Icon LoadAppIcon()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("SyleVia.app.ico");
        if (stream is null)
        {
            // If the resource is absent, the stock shield icon is used rather than failing type
            // initialization.
            return SystemIcons.Shield;
        }

        // The clone is what gets returned; the icon read from the stream is disposed together with
        // the stream when the method exits.
        using var icon = new Icon(stream);
        return (Icon)icon.Clone();
    }

    public static ModernButton PrimaryButton(string text, EventHandler? click = null) =>
        Button(text, Primary, PrimaryHover, AccentBlue, click, 205);
    public static ModernButton SecondaryButton(string text, EventHandler? click = null) =>
        Button(text, Secondary, Hover, Border, click, 92);
    public static ModernButton DangerButton(string text, EventHandler? click = null) =>
        Button(text, Color.FromArgb(45, 37, 39), Color.FromArgb(63, 48, 51), Color.FromArgb(112, 82, 88), click, 118);

    /// <summary>
    /// Every variant gets the shared button fill, hover and pressed colors and the given border
    /// color. The border gradient and angle are seeded from the text: seed 3 gives an angle of 24
    /// degrees and a gradient starting at palette index 5.
    /// </summary>
    private static ModernButton Button(string text, Color fill, Color hover, Color border, EventHandler? click, int alpha)
    {
        var seed = StableSpectrumIndex(text);
        var button = new ModernButton
        {
            Text = text,
            Width = 108,
            Height = 40,
            FillColor = ButtonFill,
            HoverColor = ButtonHover,
            PressedColor = ButtonPressed,
            BorderColor = border,
            GradientColors = null,
            BorderGradientColors = SpectrumColors(seed + 2, 235),
            GradientAngle = 12f + seed * 4f,
            ForeColor = Text,
            Margin = new Padding(0, 3, 10, 3)
        };

        // The handler is attached only when given, so callers may wire Click later.
        if (click is not null)
        {
            button.Click += click;
        }

        return button;
    }

    /// <summary>
    /// Seed example: width 900, height 120, not accent gives 29940 % 8 = 4, so the border starts at
    /// palette index 5 with alpha 112 toned down to 47.
    /// </summary>
    public static RoundedPanel Card(int height = 120, int width = 900, bool accent = false)
    {
        var seed = Math.Abs((width * 31 + height * 17 + (accent ? 11 : 0)) % RainbowPalette.Length);
        return new RoundedPanel
        {
            Width = width,
            Height = height,
            Radius = 22,
            FillColor = accent ? Color.FromArgb(16, 24, 37) : Surface,
            BorderColor = accent ? Color.FromArgb(77, 103, 138) : Border,
            GradientColors = null,
            BorderGradientColors = SpectrumColors(seed + 1, accent ? 190 : 112),
            GradientAngle = accent ? 4f : 14f,
            Padding = new Padding(22),
            Margin = new Padding(0, 5, 0, 10)
        };
    }

    /// <summary>
    /// Besides the single ForeColor, the title carries a full-alpha spectrum gradient starting at
    /// palette index 5.
    /// </summary>
    public static Label Title(string text) => new RainbowLabel
    {
        Text = text,
        AutoSize = true,
        ForeColor = Text,
        Font = UiFont(22f, FontStyle.Bold),
        GradientColors = SpectrumColors(5),
        GradientAngle = 8f,
        Margin = new Padding(0, 0, 0, 3)
    };

    /// <summary>
    /// A maximum height of 0 leaves the height unlimited, so with AutoSize the text wraps at 900
    /// pixels and grows downward.
    /// </summary>
    public static Label Subtitle(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = SpectrumText(text, true),
        Font = UiFont(9.2f),
        MaximumSize = new Size(900, 0),
        Margin = new Padding(0, 0, 0, 17)
    };

    public static Label Section(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Text,
        Font = UiFont(12f, FontStyle.Bold),
        Margin = new Padding(0, 8, 0, 7)
    };

    /// <summary>
    /// Requesting alpha 16 puts the page gradient at the floor of 5, which gives only a faint tint.
    /// </summary>
    public static FlowLayoutPanel Page(bool scroll = true) => new RainbowFlowPanel
    {
        Dock = DockStyle.Fill,
        AutoScroll = scroll,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(30, 24, 28, 24),
        BackColor = Background,
        GradientColors = SpectrumColors(0, 16),
        GradientAngle = 0f,
        ForeColor = Text
    };

    /// <summary>
    /// The gradient is seeded by size, so rows of equal size share a tint.
    /// </summary>
    public static FlowLayoutPanel Row(int width = 900, int height = 48, bool wrap = false) => new RainbowFlowPanel
    {
        Width = width,
        Height = height,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = wrap,
        Margin = new Padding(0, 2, 0, 5),
        BackColor = Background,
        GradientColors = SpectrumColors((width + height) % RainbowPalette.Length, 10),
        GradientAngle = 0f,
        ForeColor = Text
    };

    /// <summary>
    /// Builds on Card and then replaces its size-based border gradient with one seeded from the
    /// caption. The three labels sit at fixed offsets and are width - 36 wide, which leaves 18
    /// pixels on each side.
    /// </summary>
    public static RoundedPanel MetricCard(string caption, string value, string note, int width = 286)
    {
        var card = Card(108, width);
        var seed = StableSpectrumIndex(caption);
        card.GradientColors = null;
        card.BorderGradientColors = SpectrumColors(seed + 1, 225);
        card.Margin = new Padding(0, 4, 14, 5);
        card.Controls.Add(new Label
        {
            Left = 18,
            Top = 15,
            Width = width - 36,
            Height = 20,
            Text = caption,
            ForeColor = SpectrumText(caption, true),
            Font = UiFont(8.5f, FontStyle.Bold)
        });
        card.Controls.Add(new Label
        {
            Left = 18,
            Top = 39,
            Width = width - 36,
            Height = 31,
            Text = value,
            ForeColor = SpectrumText(value),
            Font = UiFont(15f, FontStyle.Bold),
            AutoEllipsis = true
        });
        card.Controls.Add(new Label
        {
            Left = 18,
            Top = 76,
            Width = width - 36,
            Height = 20,
            Text = note,
            ForeColor = SpectrumText(note),
            Font = UiFont(8.2f, FontStyle.Bold),
            AutoEllipsis = true
        });
        return card;
    }

    /// <summary>
    /// Gives text boxes and combo boxes the same size, font and dark fill; other controls get only
    /// the common properties.
    /// </summary>
    public static void StyleInput(Control control, int width = 210)
    {
        control.Width = width;
        control.Height = 38;
        control.Margin = new Padding(0, 2, 8, 2);
        control.Font = UiFont(9.5f, FontStyle.Bold);
        control.BackColor = Color.FromArgb(13, 20, 31);
        control.ForeColor = Text;
        if (control is TextBoxBase textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }
        if (control is ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat;
        }
    }

    /// <summary>
    /// Applies the shared dark theme to an entire control tree.
    /// This keeps page-local markup simple while guaranteeing every
    /// nested input/button/label follows the same visual language.
    /// </summary>
    public static void ApplyToTree(Control control)
    {
        // Runs before any type-specific styling, so every control ends up with a bold font,
        // whether it was built by these factories or by hand.
        EnsureBoldFont(control);

        if (control is Label themedLabel)
        {
            themedLabel.UseCompatibleTextRendering = false;
            themedLabel.ForeColor = ColorizeText(themedLabel.ForeColor, themedLabel.Text);
        }

        if (control is ButtonBase themedButton)
        {
            themedButton.UseCompatibleTextRendering = false;
            themedButton.ForeColor = ColorizeText(themedButton.ForeColor, themedButton.Text);
        }

        if (control is ModernButton button)
        {
            var seed = StableSpectrumIndex(button.Text);
            button.FillColor = ButtonFill;
            button.HoverColor = ButtonHover;
            button.PressedColor = ButtonPressed;
            button.GradientColors = null;
            // The ??= keeps gradients set by the factory helpers and fills in only the missing
            // ones.
            button.BorderGradientColors ??= SpectrumColors(seed + 2, 225);
        }

        if (control is RoundedPanel roundedPanel)
        {
            // Unlike Card, this seed ignores accent; it takes effect only when no border gradient
            // is set yet.
            var seed = Math.Abs((roundedPanel.Width * 31 + roundedPanel.Height * 17) % RainbowPalette.Length);
            roundedPanel.GradientColors = null;
            roundedPanel.BorderGradientColors ??= SpectrumColors(seed + 1, 210);
        }

        if (control is RainbowPanel rainbowPanel)
        {
            rainbowPanel.GradientColors = null;
        }
        if (control is RainbowFlowPanel rainbowFlow)
        {
            rainbowFlow.GradientColors = null;
        }

        // These branches are exclusive, so each control gets at most one of the form, text-box,
        // numeric, combo or checkbox treatments.
        if (control is Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Text;
            EnableDarkTitleBar(form);
        }
        else if (control is TextBoxBase textBox)
        {
            // Inside a RoundedPanel, the text box takes the panel fill and keeps its border style
            // so it blends into the card.
            textBox.BackColor = control.Parent is RoundedPanel parent ? parent.FillColor : Color.FromArgb(13, 20, 31);
            textBox.ForeColor = Text;
            if (control.Parent is not RoundedPanel)
            {
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }
        }
        else if (control is NumericUpDown numeric)
        {
            numeric.BackColor = Color.FromArgb(13, 20, 31);
            numeric.ForeColor = Text;
        }
        else if (control is ComboBox comboBox)
        {
            comboBox.BackColor = Color.FromArgb(13, 20, 31);
            comboBox.ForeColor = Text;
            comboBox.FlatStyle = FlatStyle.Flat;
        }
        else if (control is CheckBox checkBox)
        {
            checkBox.ForeColor = SpectrumText(checkBox.Text);
            checkBox.BackColor = Color.Transparent;
        }

        // Depth-first recursion; parents are styled before their children.
        foreach (Control child in control.Controls)
        {
            ApplyToTree(child);
        }
    }

    /// <summary>
    /// Swaps a non-bold font for a bold one of about the same size. The old font is disposed only
    /// when it is marked as Theme-created. The new font is disposed when the control is.
    /// </summary>
    private static void EnsureBoldFont(Control control)
    {
        var current = control.Font ?? SystemFonts.MessageBoxFont!;
        if ((current.Style & FontStyle.Bold) == FontStyle.Bold)
        {
            return;
        }

        // Ownership is checked before UiFont runs, because the lookup must see the old font as it
        // was.
        var wasOwned = OwnedFonts.TryGetValue(current, out _);
        var bold = UiFont(current.SizeInPoints, current.Style | FontStyle.Bold);
        control.Font = bold;
        control.Disposed += (_, _) =>
        {
            OwnedFonts.Remove(bold);
            bold.Dispose();
        };
        if (wasOwned)
        {
            OwnedFonts.Remove(current);
            current.Dispose();
        }
    }

    /// <summary>
    /// Status colors and Muted pass through unchanged, Text, Accent, AccentBlue and White all
    /// become Text, and any other color is left as it is.
    /// </summary>
    private static Color ColorizeText(Color current, string key)
    {
        if (current == Success || current == Warning || current == Danger)
        {
            return current;
        }
        if (current == Muted)
        {
            return Muted;
        }
        return current == Text || current == Accent || current == AccentBlue || current == Color.White
            ? Text
            : current;
    }

    /// <summary>
    /// Scales every font in an already arranged tree exactly once.
    /// </summary>
    public static void ScaleFonts(Control control, float factor)
    {
        // Non-positive factors and factors within 0.001 of 1 leave the tree untouched.
        if (factor <= 0f || Math.Abs(factor - 1f) < 0.001f)
        {
            return;
        }

        // The whole tree is recorded before any font is replaced. Setting a parent's font changes
        // the Font that inheriting children report, so reading as it goes would scale some fonts
        // twice.
        var snapshot = new List<(Control Control, Font OriginalFont, bool WasOwned, string FontFamily, float FontSize, FontStyle FontStyle)>();
        void CaptureControl(Control control)
        {
            var font = control.Font;
            // A font that is the same as the parent's font is treated as inherited, so only its
            // owner's entry may dispose it.
            var wasOwned = control.Parent is null || font != control.Parent.Font;
            wasOwned = wasOwned && OwnedFonts.TryGetValue(font, out _);
            snapshot.Add((control, font, wasOwned, font.FontFamily.Name, font.Size, font.Style));
            foreach (Control child in control.Controls)
            {
                CaptureControl(child);
            }
        }
        CaptureControl(control);

        foreach (var capture in snapshot)
        {
            var target = capture.Control;
            // Worked example: 9 pt at factor 1.25 gives 22.5, which MathF.Round turns into 22, so
            // 11 pt; the floor is 7.5.
            var scaled = Math.Max(7.5f, MathF.Round(capture.FontSize * factor * 2f) / 2f);
            var font = new Font(capture.FontFamily, scaled, capture.FontStyle, GraphicsUnit.Point);
            OwnedFonts.Add(font, OwnedFontMarker);
            target.Font = font;
            // After scaling, each control holds its own font, including controls that inherited
            // one before, and that font is disposed with the control.
            target.Disposed += (_, _) =>
            {
                OwnedFonts.Remove(font);
                font.Dispose();
            };
            if (capture.WasOwned)
            {
                OwnedFonts.Remove(capture.OriginalFont);
                capture.OriginalFont.Dispose();
            }
            if (target is Label label)
            {
                label.UseCompatibleTextRendering = false;
            }
            if (target is ButtonBase button)
            {
                button.UseCompatibleTextRendering = false;
            }
        }
    }

    /// <summary>
    /// Applies a native Windows 11 caption that matches the dark UI instead of
    /// leaving the OS-light title strip above the app surface.
    /// </summary>
    public static void EnableDarkTitleBar(Form form)
    {
        // Does nothing off Windows or before the window handle exists, because the DWM calls need
        // form.Handle.
        void Apply()
        {
            if (!OperatingSystem.IsWindows() || !form.IsHandleCreated)
            {
                return;
            }

            var enabled = 1;
            var rounded = 2;
            try
            {
                // When attribute 20 returns a nonzero HRESULT, the same value is retried with
                // attribute 19.
                if (DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(form.Handle, 19, ref enabled, sizeof(int));
                }
                // Sets attribute 33 to the value in rounded whatever the previous calls returned.
                DwmSetWindowAttribute(form.Handle, 33, ref rounded, sizeof(int));
            }
            catch
            {
                // The window remains fully usable on a build without DWM
                // immersive title bar support.
            }
        }

        // Subscribing covers every later handle creation, including a recreated handle; the direct
        // call covers a form whose handle already exists.
        form.HandleCreated += (_, _) => Apply();
        if (form.IsHandleCreated)
        {
            Apply();
        }
    }
}
