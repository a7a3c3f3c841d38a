/*
 * Immutable value holding size text, a StatusReport message and an integer code. The exception
 * constructor wraps the exception in a StatusReport, leaving size text null and code 0.
 */
using System;

public struct ErrorDetails
{
    private readonly string totalSizeText;
    private readonly StatusReport extraMessage;
    private readonly int code;

    public ErrorDetails(Exception e) : this(null, new StatusReport(e))
    {
    }

    public ErrorDetails(string totalSize, StatusReport extraMessage, int code = 0)
    {
        totalSizeText = totalSize;
        this.extraMessage = extraMessage;
        this.code = code;
    }

    public string TotalSizeText
    {
        [ExtraTag]
        get => totalSizeText;
    }

    public StatusReport ExtraMessage
    {
        [ExtraTag]
        get => extraMessage;
    }

    public int Code
    {
        [ExtraTag]
        get => code;
    }
}
