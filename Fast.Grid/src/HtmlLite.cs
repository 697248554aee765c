using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Fast.Grid;

/// <summary>
/// Lite-парсер простої HTML-розмітки підписів.
///
/// Підтримувані теги:
///   &lt;b&gt;, &lt;strong&gt;, &lt;i&gt;, &lt;em&gt;, &lt;u&gt;, &lt;br&gt;
///   — при зміні стилю формується Run для попереднього регіону; інші теги відкидаються.
/// Виходить: (plain text після декодування HTML-ентеів, список Run-регіонів
/// для подальшого FormattedText.SetFontWeight/SetFontStyle по SetTextRange).
/// </summary>
public static class HtmlLite
{
    public readonly record struct Run(int Start, int Length, bool Bold, bool Italic, bool Underline);

    public static (string Text, List<Run> Runs) Parse(string html)
    {
        var text = new StringBuilder();
        // Raw text since the last tag; it is decoded into text before any Run offset is taken, so
        // an entity such as &amp; counts as the one character it stands for.
        var raw = new StringBuilder();
        var runs = new List<Run>();
        // Counters rather than flags let nested identical tags, such as <b><b>x</b></b>, stay bold
        // until the outer close.
        int bold = 0, italic = 0, underline = 0; // nesting counters
        int runStart = 0;

        void FlushRaw()
        {
            text.Append(WebUtility.HtmlDecode(raw.ToString()));
            raw.Clear();
        }

        void CloseRun()
        {
            FlushRaw();
            // Unstyled stretches produce no Run, so text outside Runs is plain.
            if (text.Length > runStart && (bold > 0 || italic > 0 || underline > 0))
                runs.Add(new Run(runStart, text.Length - runStart,
                                 bold > 0, italic > 0, underline > 0));
            runStart = text.Length;
        }

        for (int i = 0; i < html.Length; i++)
        {
            char c = html[i];
            if (c == '<')
            {
                int end = html.IndexOf('>', i);
                // A '<' with no later '>' is kept as literal text.
                if (end < 0) { raw.Append(c); continue; } // невалідний - як текст
                string tag = html.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                switch (tag)
                {
                    case "strong" or "b":
                        CloseRun(); bold++; break;
                    case "/b" or "/strong":
                        // Stray closing tags clamp at zero so they cannot cancel a later opening
                        // tag.
                        CloseRun(); bold = Math.Max(0, bold - 1); break;
                    case "em" or "i":
                        CloseRun(); italic++; break;
                    case "/i" or "/em":
                        CloseRun(); italic = Math.Max(0, italic - 1); break;
                    case "u":
                        CloseRun(); underline++; break;
                    case "/u":
                        CloseRun(); underline = Math.Max(0, underline - 1); break;
                    case "br" or "br/" or "br /":
                        // A line break adds text but does not close the current run, so the run
                        // stays continuous across lines.
                        FlushRaw(); text.Append('\n'); break;
                    default:
                        break; // тег не відомий — відкидаємо (як і застарілий <img>, etc)
                }
                // Skips to the '>' so the tag's contents never reach the text.
                i = end;
            }
            else
                raw.Append(c);
        }
        CloseRun();

        return (text.ToString(), runs);
    }
}
