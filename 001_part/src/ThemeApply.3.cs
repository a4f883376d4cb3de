internal static partial class ThemeApply {
}
