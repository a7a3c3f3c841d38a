/*
 * Turns a JSON error response into a hint: TryParse accepts only a StatusReport whose extra object
 * is a ResponseContent with content type exactly "application/json" and a top-level string
 * "error", and the constructor copies the optional string fields "url", "icon" and "linktext",
 * each null when missing or not a string.
 */
using System;
using ObroVex.Engine;
using Dravidor.Core.Tools;
using ObroVex.GUI.DialogWindows;
using DravidorDevTools.FileFormats;

public class ErrorHint
{
    private readonly string message;
    private readonly string errorUrl;
    private readonly string icon;
    private readonly string readEn;

    public string Message => message;
    public string URL => errorUrl;
    public string Icon => icon;
    public string ReadMoreText => readEn;

    public ErrorHint(string message, JSONObject obj)
    {
        this.message = message;
        this.errorUrl = (obj?.TryLookupByPath("url") as JSONObject.String)?.Value;
        this.icon = (obj?.TryLookupByPath("icon") as JSONObject.String)?.Value;
        this.readEn = (obj?.TryLookupByPath("linktext") as JSONObject.String)?.Value;
    }

    public static ErrorHint TryParse(StatusReport text)
    {
        if ((text?.ExtraObject as ResponseContent) is var tri && tri?.ContentType == "application/json")
        {
            try
            {
                // A parse failure is caught and gives null, the same as a response without an
                // error field.
                var json = JsonParser.Parse(tri.Response);

                if ((json?.TryLookupByPath("error") as JSONObject.String) is JSONObject.String error)
                    return new ErrorHint(error.Value, json);
            }
            catch
            {
            }
        }
        return null;
    }
}
