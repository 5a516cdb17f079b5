/*
 * Holds a query's outcome as named, typed columns and rows of tagged cells, plus paging data for
 * one page of a run. CellValue pairs a CellKind tag with a boxed payload that only its factory
 * methods can set, so the casts in DisplayText and StringValue always match the tag. Rows hold
 * cells by position, and nothing here checks that a row's cell count equals Columns.Count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RdsDataStudio.Core.Models;

public enum CellKind
{
    Null,
    Bool,
    Int,
    Double,
    String,
    Blob,
    Other,
}

public sealed class CellValue
{
    public CellKind Kind { get; }
    /// <summary>
    /// Boxed payload whose runtime type is fixed by Kind; the private constructor keeps the two
    /// paired.
    /// </summary>
    private readonly object? _value;

    private CellValue(CellKind kind, object? value)
    {
        Kind = kind;
        _value = value;
    }

    /// <summary>
    /// One shared instance, while the other factories each build a new object, so compare values by
    /// Kind or IsNull rather than by reference.
    /// </summary>
    public static readonly CellValue Null = new(CellKind.Null, null);
    public static CellValue Bool(bool b) => new(CellKind.Bool, b);
    /// <summary>
    /// Every integer is held as long, which DisplayText unboxes as long.
    /// </summary>
    public static CellValue Int(long i) => new(CellKind.Int, i);
    public static CellValue Double(double d) => new(CellKind.Double, d);
    public static CellValue String(string s) => new(CellKind.String, s);
    /// <summary>
    /// DisplayText shows only the byte count, so a 16-byte array appears as &lt;16 bytes&gt;.
    /// </summary>
    public static CellValue Blob(byte[] b) => new(CellKind.Blob, b);
    public static CellValue Other(string s) => new(CellKind.Other, s);

    /// <summary>
    /// StringValue maps Null to a null reference, whereas DisplayText yields the text NULL, so
    /// saved output can tell a NULL cell from the string "NULL".
    /// </summary>
    public bool IsNull => Kind == CellKind.Null;

    /// <summary>表示用文字列。</summary>
    public string DisplayText => Kind switch
    {
        CellKind.Null => "NULL",
        CellKind.Bool => (bool)_value! ? "true" : "false",
        CellKind.Int => ((long)_value!).ToString(CultureInfo.InvariantCulture),
        CellKind.Double => ((double)_value!).ToString(CultureInfo.InvariantCulture),
        CellKind.String => (string)_value!,
        CellKind.Blob => $"<{((byte[])_value!).Length} bytes>",
        CellKind.Other => (string)_value!,
        _ => "",
    };

    /// <summary>クリップボード・保存用文字列。NULL は null を返す。</summary>
    public string? StringValue => Kind switch
    {
        CellKind.Null => null,
        CellKind.String => (string)_value!,
        _ => DisplayText,
    };
}

public sealed class QueryColumn
{
    public string Name { get; }
    /// <summary>
    /// Kept as given text; nothing here maps it to a CellKind.
    /// </summary>
    public string TypeName { get; }

    public QueryColumn(string name, string typeName)
    {
        Name = name;
        TypeName = typeName;
    }
}

public sealed class QueryRow
{
    public IReadOnlyList<CellValue> Cells { get; }

    public QueryRow(IReadOnlyList<CellValue> cells) => Cells = cells;
}

public sealed class QueryResult
{
    public IReadOnlyList<QueryColumn> Columns { get; }
    public IReadOnlyList<QueryRow> Rows { get; }

    public QueryResult(IReadOnlyList<QueryColumn> columns, IReadOnlyList<QueryRow> rows)
    {
        Columns = columns;
        Rows = rows;
    }
}

/// <summary>
/// One page of a run: Page is zero-based; HasMore tells whether a further page exists, and
/// NumberOfRecordsUpdated counts the rows a non-read statement changed.
/// </summary>
public sealed class QueryPage
{
    /// <summary>
    /// Every initializer must set Result, while the other properties default to zero or false.
    /// </summary>
    public required QueryResult Result { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public bool HasMore { get; init; }
    public bool IsPaginated { get; init; }
    public long NumberOfRecordsUpdated { get; init; }
}
