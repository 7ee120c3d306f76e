/*
 * Lets a FlowDocument be bound to a RichTextBox through an attached Document property, because
 * RichTextBox.Document is not a dependency property. Every change of the attached value is copied
 * onto the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace IE11Retire.Core
{
    /// <summary>
    /// RichTextBox の helper クラス
    /// </summary>
    public class RichTextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.RegisterAttached(
                "Document",
                typeof(FlowDocument),
                typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata(default, Document_Changed));

        public static FlowDocument GetDocument(DependencyObject obj)
        {
            return (FlowDocument)obj.GetValue(DocumentProperty);
        }
        public static void SetDocument(DependencyObject obj, FlowDocument value)
        {
            obj.SetValue(DocumentProperty, value);
        }

        static void Document_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The attached property may be set on any element, but only a RichTextBox is updated;
            // on other elements the value has no effect.
            if (!(d is RichTextBox rtb))
            {
                return;
            }
            rtb.Document = GetDocument(rtb);
        }
    }
}
