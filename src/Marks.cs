using System.Drawing;

namespace PdfEditor
{
// Цвета и подписи пометок в тексте: цвета выделения, цвета черты и виды пометок.
static class Marks
{
	// Для выделения
	public static readonly Color[] Colors = {
		Color.FromArgb(0xFF, 0xEC, 0x3D),   // Жёлтый
		Color.FromArgb(0x7C, 0xE5, 0x70),   // Зелёный
		Color.FromArgb(0xFF, 0x8C, 0xC6),   // Розовый
	};
	/// <summary>
	/// Same order and length as Colors.
	/// </summary>
	public static readonly string[] Names = { Lng.T("Жёлтый"), Lng.T("Зелёный"), Lng.T("Розовый") };

	// Для черты
	public static readonly Color[] LineColors = {
		Color.FromArgb(0xDC, 0x26, 0x26),   // Красный
		Color.FromArgb(0x1E, 0x5A, 0xD2),   // Синий
		Color.FromArgb(0x1E, 0x1E, 0x1E),   // Чёрный
	};
	/// <summary>
	/// Same order and length as LineColors.
	/// </summary>
	public static readonly string[] LineNames = { Lng.T("Красный"), Lng.T("Синий"), Lng.T("Чёрный") };

	// Виды пометок и их подписи
	public static readonly int[] Kinds = { 9, 10, 12 /* Highlight, Underline, Strikeout */ };
	/// <summary>
	/// Same order as Kinds; index i names Kinds[i].
	/// </summary>
	public static readonly string[] KindNames = { Lng.T("Выделить"), Lng.T("Подчеркнуть"), Lng.T("Зачеркнуть") };
}
}
