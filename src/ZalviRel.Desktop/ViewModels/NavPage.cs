namespace ZalviRel.Desktop.ViewModels;

/// <summary>A page of the main window's navigation: its title, tag, icon glyph and view model.</summary>
public sealed record NavPage(string Title, string Tag, string Glyph, ViewModelBase View);
