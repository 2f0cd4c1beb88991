/*
 * Value record locating a text run by page, start offset and length.
 */
namespace PdfEditor{
struct TextHit{public int Page,Start,Len;}
}
