/*
 * Option sets for menu and interface styling. Settings accept only defined members, and layout
 * names serve as ordinal per-layout keys, so renaming a member makes stored entries fail
 * validation.
 */
namespace Pelritor.Core.Settings;

public enum QuickMenuLayout { Ring, Orbit, Hexagons, Tiles, Fan, Sidebar, Petals, DoubleOrbit, HorizontalDock, Interlaced }
public enum QuickMenuFinish { FrostedGlass, ThreeDimensional, Flat, Gradient, LiquidGlass, Titanium, Neumorphic }
public enum QuickMenuPalette { Logo, Vivid, Corporate, Custom }
public enum QuickMenuMotion { None, SmoothBezier, Bounce, Elastic, Slide, Zoom }
public enum InterfaceFontStyle { Mixed, Roboto, Raleway, System }
public enum ThemeInterfaceStyle { Studio, Prism, Graphite, Titanium, Night, Pearl, Slate, Sky, Ocean, Heaven }
