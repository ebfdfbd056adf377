// Stand-in for Wpf.Ui's SymbolRegular icon names: only the names the desktop uses, each valued with
// the code point of the nearest glyph in Windows' own icon font (Segoe MDL2 Assets / Segoe Fluent Icons).
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Empty = 0,
    CalendarDay24 = 0xE8BF,
    CalendarMonth24 = 0xE787,
    ChartMultiple24 = 0xE9D2,
    ChatHelp24 = 0xE897,
    Cube24 = 0xE7B8,
    DataTrending24 = 0xE9D9,
    Document24 = 0xE8A5,
    DocumentText24 = 0xE7C3,
    Home24 = 0xE80F,
    Invoice24 = 0xE8C7,
    People24 = 0xE716,
    Quote24 = 0xE8BD,
    Receipt24 = 0xE8A4,
    ReceiptCube24 = 0xE719,
    ReceiptMoney24 = 0xE8EF,
    Settings24 = 0xE713,
    TaskListSquareLtr24 = 0xE8FD,
    Warning24 = 0xE7BA,
}
