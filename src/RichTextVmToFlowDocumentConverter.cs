/*
 * Turns a RichTextViewModel into a FlowDocument for the RichTextBoxHelper attached property,
 * rendering the message as a single left-aligned paragraph.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;

namespace IE11Retire.Core
{
    /// <summary>
    /// 各種画面に表示する RichTextViewModel を FlowDocument に変換する
    /// </summary>
    public class RichTextVmToFlowDocumentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is RichTextViewModel richTextVm))
            {
                // DoNothing leaves the bound target unchanged for any other value, including null.
                return Binding.DoNothing;
            }

            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run(richTextVm.Message));
            paragraph.Inlines.Add(new LineBreak());

            // BlockLineHeight forces every line, wrapped ones included, to exactly 40
            // device-independent units.
            var flowDocument = new FlowDocument(paragraph)
            {
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 40,
                TextAlignment = TextAlignment.Left,
            };

            return flowDocument;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding is one-way; converting back is never supported.
            throw new NotSupportedException();
        }
    }
}
