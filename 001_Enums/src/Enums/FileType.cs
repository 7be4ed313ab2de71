/*
 * Two file formats with implicit values, PDF 0 and XLS 1.
 */
namespace SellaNex
{
    public enum FileType
    {
        PDF,
        XLS
    }

}
