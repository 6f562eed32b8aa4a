namespace Pelritor.Core.Localization;

/// <summary>The texts of the language the user chose, by key.</summary>
public interface ILocalizer
{
	/// <summary>The text for the key; the key itself when there is none.</summary>
	string this[string key] { get; }

	/// <summary>The text for the key with the arguments put in its {0}, {1}… places.</summary>
	string Format(string key, params object?[] args);

	/// <summary>The language's code, such as "en".</summary>
	string Language { get; }

	event EventHandler? LanguageChanged;
}
