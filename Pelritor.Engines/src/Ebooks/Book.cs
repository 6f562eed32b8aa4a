using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ebooks;

/// <summary>An e-book: its content as a document, and what its package says about it.</summary>
internal sealed class Book(HDocument document, BookMetadata metadata)
{
    public HDocument Document { get; } = document;
    public BookMetadata Metadata { get; } = metadata;

    /// <summary>The cover picture's file, when the book has one.</summary>
    public string? Cover { get; set; }

    /// <summary>The language the book is written in, for its pages' <c>lang</c>: "en" when it names none.</summary>
    public string DisplayLanguage() => string.IsNullOrWhiteSpace(Metadata.Language) ? "en" : Metadata.Language;
}

/// <summary>A book's title, authors, description, language and identifier.</summary>
internal sealed class BookMetadata
{
    public string? Title { get; set; }
    public List<string> Authors { get; init; } = [];
    public string? Description { get; set; }
    public string? Language { get; set; }
    public string? Identifier { get; set; }
    public string? Publisher { get; set; }
}
