using ClosedXML.Excel;

namespace Fast.Config
{
    public static partial class SampleConfigGenerator
    {
        /// <summary>数据行若与对应标题行不一致则重写（以代码生成为准）</summary>
        private static bool GridLanguageRowDiffers(IXLWorksheet sheet, int row, (string key, string, string, string, string, string, string) grid)
        {
            // The tuple order (title, Dutch title, short, Dutch short, tip, Dutch tip)
            // differs from the column order, where all three English cells come before the Dutch
            // ones.
            var (key, titleEn, titleNl, shortEn, shortNl, tipEn, tipNl) = grid;
            if (sheet.Cell(row, 1).GetString() != key ||
                sheet.Cell(row, 2).GetString() != titleEn ||
                sheet.Cell(row, 3).GetString() != shortEn ||
                sheet.Cell(row, 4).GetString() != tipEn ||
                sheet.Cell(row, 5).GetString() != titleNl ||
                sheet.Cell(row, 6).GetString() != shortNl ||
                sheet.Cell(row, 7).GetString() != tipNl)
                return true;
            // Extra languages are compared only when the seven base cells match, and their
            // expected text is built from the English values.
            return ExtraLanguageCellsDiffer(sheet, row, key, titleEn, shortEn, tipEn);
        }

        private static bool ExtraLanguageCellsDiffer(IXLWorksheet sheet, int row, string key, string enTitle, string enShort, string enTip)
        {
            // 7 基本列：key, English 标题/简述/提示, 中文 标题/简述/提示
            // 其他语言在列 8 起依次 title/short/tip
            int c = 8;
            // Each language takes three columns, so the second language starts at column 11.
            foreach (var code in ExtraLanguageCodes)
            {
                if (sheet.Cell(row, c).GetString() != ExtraTitle(key, code, enTitle)) return true; c++;
                if (sheet.Cell(row, c).GetString() != ExtraShort(key, code, enShort)) return true; c++;
                if (sheet.Cell(row, c).GetString() != ExtraTitle(key, code, enTip)) return true;  c++;
            }
            // With no extra languages, only the base cells decide.
            return false;
        }
    }
}
