/*
 * Holds the fixed table of language codes speech recognition accepts, each with its English name,
 * so a code can be checked and shown by name. Find trims the code before looking it up, so " de "
 * finds German, and gives null for a null, blank or unlisted code.
 */
namespace Pelritor.Core.Presets;

/// <summary>The languages speech recognition (Whisper) knows, by their code.</summary>
public static class WhisperLanguages
{
	/// <summary>
	/// The comparer makes lookups ignore case, so "EN" and "en" both find English. The codes are
	/// mostly two letters; "haw" and "yue" are three. Each entry is set through the indexer, so a
	/// repeated key would quietly replace the earlier name instead of throwing. Nothing shown
	/// writes to the table after it is built, so lookups always see this list.
	/// </summary>
	private static readonly Dictionary<string, string> ByCode = new(StringComparer.OrdinalIgnoreCase)
	{
		["en"] = "English", ["zh"] = "Chinese", ["de"] = "German", ["es"] = "Spanish", ["ru"] = "Russian", ["ko"] = "Korean",
		["fr"] = "French", ["ja"] = "Japanese", ["pt"] = "Portuguese", ["tr"] = "Turkish", ["pl"] = "Polish", ["ca"] = "Catalan",
		["nl"] = "Dutch", ["ar"] = "Arabic", ["sv"] = "Swedish", ["it"] = "Italian", ["id"] = "Indonesian", ["hi"] = "Hindi",
		["fi"] = "Finnish", ["vi"] = "Vietnamese", ["he"] = "Hebrew", ["uk"] = "Ukrainian", ["el"] = "Greek", ["ms"] = "Malay",
		["cs"] = "Czech", ["ro"] = "Romanian", ["da"] = "Danish", ["hu"] = "Hungarian", ["ta"] = "Tamil", ["no"] = "Norwegian",
		["th"] = "Thai", ["ur"] = "Urdu", ["hr"] = "Croatian", ["bg"] = "Bulgarian", ["lt"] = "Lithuanian", ["la"] = "Latin",
		["mi"] = "Maori", ["ml"] = "Malayalam", ["cy"] = "Welsh", ["sk"] = "Slovak", ["te"] = "Telugu", ["fa"] = "Persian",
		["lv"] = "Latvian", ["bn"] = "Bengali", ["sr"] = "Serbian", ["az"] = "Azerbaijani", ["sl"] = "Slovenian", ["kn"] = "Kannada",
		["et"] = "Estonian", ["mk"] = "Macedonian", ["br"] = "Breton", ["eu"] = "Basque", ["is"] = "Icelandic", ["hy"] = "Armenian",
		["ne"] = "Nepali", ["mn"] = "Mongolian", ["bs"] = "Bosnian", ["kk"] = "Kazakh", ["sq"] = "Albanian", ["sw"] = "Swahili",
		["gl"] = "Galician", ["mr"] = "Marathi", ["pa"] = "Punjabi", ["si"] = "Sinhala", ["km"] = "Khmer", ["sn"] = "Shona",
		["yo"] = "Yoruba", ["so"] = "Somali", ["af"] = "Afrikaans", ["oc"] = "Occitan", ["ka"] = "Georgian", ["be"] = "Belarusian",
		["tg"] = "Tajik", ["sd"] = "Sindhi", ["gu"] = "Gujarati", ["am"] = "Amharic", ["yi"] = "Yiddish", ["lo"] = "Lao",
		["uz"] = "Uzbek", ["fo"] = "Faroese", ["ht"] = "Haitian Creole", ["ps"] = "Pashto", ["tk"] = "Turkmen", ["nn"] = "Nynorsk",
		["mt"] = "Maltese", ["sa"] = "Sanskrit", ["lb"] = "Luxembourgish", ["my"] = "Myanmar", ["bo"] = "Tibetan", ["tl"] = "Tagalog",
		["mg"] = "Malagasy", ["as"] = "Assamese", ["tt"] = "Tatar", ["haw"] = "Hawaiian", ["ln"] = "Lingala", ["ha"] = "Hausa",
		["ba"] = "Bashkir", ["jw"] = "Javanese", ["su"] = "Sundanese", ["yue"] = "Cantonese",
	};

	/// <summary>The language's English name for its code, or null when Whisper does not know it.</summary>
	public static string? Find(string? code) =>
		code is not null && ByCode.TryGetValue(code.Trim(), out var name) ? name : null;
}
