/*
 * Shows a PathIcon whose shape is looked up by name in a JSON map of icon names to path data, read
 * from the application's assets once, when the type is first used; setting IconName parses the
 * matching path into Data.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace MineLin.Desktop
{
    public sealed class MaterialIcon : PathIcon
    {
        public static readonly StyledProperty<string> IconNameProperty =
            AvaloniaProperty.Register<MaterialIcon, string>(nameof(IconName), "");
        static readonly Dictionary<string, string> Paths = Read();
        /// <summary>
        /// Reporting PathIcon as the style key lets the icon use the PathIcon theme and styles.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(PathIcon);
        public string IconName { get => GetValue(IconNameProperty); set => SetValue(IconNameProperty, value); }
        static Dictionary<string, string> Read()
        {
            using var stream = AssetLoader.Open(new Uri("avares://MineLin/Assets/material-icons.json"));
            // A null result gives an empty map, so every name then misses.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        }
        public MaterialIcon()
        {
            Width = 20;
            Height = 20;
        }
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // An unknown or empty-path name leaves the shape shown before.
            if (change.Property == IconNameProperty && Paths.TryGetValue(IconName, out var path) && path.Length > 0) Data = Geometry.Parse(path);
        }
    }
}
