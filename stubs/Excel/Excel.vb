' Stand-in for Microsoft.Office.Interop.Excel (Excel cannot run here): the interfaces, events and
' enums the add-in calls, and only those, with the Office library's (Microsoft.Office.Core) beside
' them. Variant members are typed dynamic for C#, parameterized properties keep their indexed and
' get_X forms. The workbooks behind them live in stubs/ExcelHost.
Imports System.Collections
Imports System.Runtime.CompilerServices
Imports System.Runtime.InteropServices

Namespace Microsoft.Office.Interop.Excel

    Public Enum XlPattern
        xlPatternNone = -4142
    End Enum

    Public Enum XlCellType
        xlCellTypeComments = -4144
    End Enum

    Public Enum XlReferenceStyle
        xlA1 = 1
    End Enum

    Public Enum XlSheetVisibility
        xlSheetVisible = -1
    End Enum

    Public Delegate Sub AppEvents_SheetChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetSelectionChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetBeforeDoubleClickEventHandler(Sh As Object, Target As Range, ByRef Cancel As Boolean)
    Public Delegate Sub AppEvents_WindowActivateEventHandler(Wb As Workbook, Wn As Window)
    Public Delegate Sub AppEvents_WorkbookAfterSaveEventHandler(Wb As Workbook, Success As Boolean)
    Public Delegate Sub AppEvents_WorkbookBeforeSaveEventHandler(Wb As Workbook, SaveAsUI As Boolean, ByRef Cancel As Boolean)
    Public Delegate Sub AppEvents_WorkbookBeforeCloseEventHandler(Wb As Workbook, ByRef Cancel As Boolean)

    <ComImport, Guid("e253addb-e2af-4cb1-8d61-b726c9f91112")>
    Public Interface _Application
        ReadOnly Property Ready As Boolean
        ReadOnly Property Selection As Object
        ReadOnly Property ActiveWorkbook As Workbook
        ReadOnly Property ActiveWindow As Window
        ReadOnly Property Workbooks As Workbooks
        Property EnableEvents As Boolean
        Sub [Goto](Optional Reference As Object = Nothing, Optional Scroll As Object = Nothing)
        Function Intersect(Arg1 As Range, Arg2 As Range, Optional Arg3 As Object = Nothing, Optional Arg4 As Object = Nothing,
            Optional Arg5 As Object = Nothing, Optional Arg6 As Object = Nothing, Optional Arg7 As Object = Nothing,
            Optional Arg8 As Object = Nothing, Optional Arg9 As Object = Nothing, Optional Arg10 As Object = Nothing,
            Optional Arg11 As Object = Nothing, Optional Arg12 As Object = Nothing, Optional Arg13 As Object = Nothing,
            Optional Arg14 As Object = Nothing, Optional Arg15 As Object = Nothing, Optional Arg16 As Object = Nothing,
            Optional Arg17 As Object = Nothing, Optional Arg18 As Object = Nothing, Optional Arg19 As Object = Nothing,
            Optional Arg20 As Object = Nothing, Optional Arg21 As Object = Nothing, Optional Arg22 As Object = Nothing,
            Optional Arg23 As Object = Nothing, Optional Arg24 As Object = Nothing, Optional Arg25 As Object = Nothing,
            Optional Arg26 As Object = Nothing, Optional Arg27 As Object = Nothing, Optional Arg28 As Object = Nothing,
            Optional Arg29 As Object = Nothing, Optional Arg30 As Object = Nothing) As Range
    End Interface

    <ComImport, Guid("052953db-fe9f-49b5-8e7c-cfba9f5e1085")>
    Public Interface AppEvents_Event
        Event SheetChange As AppEvents_SheetChangeEventHandler
        Event SheetSelectionChange As AppEvents_SheetSelectionChangeEventHandler
        Event SheetBeforeDoubleClick As AppEvents_SheetBeforeDoubleClickEventHandler
        Event WindowActivate As AppEvents_WindowActivateEventHandler
        Event WorkbookAfterSave As AppEvents_WorkbookAfterSaveEventHandler
        Event WorkbookBeforeSave As AppEvents_WorkbookBeforeSaveEventHandler
        Event WorkbookBeforeClose As AppEvents_WorkbookBeforeCloseEventHandler
    End Interface

    ''' <summary>
    ''' Unlike the interop's Application, this interface carries no CoClass attribute, so code built
    ''' against this stub cannot create an Application with New.
    ''' </summary>
    <ComImport, Guid("ae4db1f0-f25f-4650-b965-ac735136b68e")>
    Public Interface Application
        Inherits _Application, AppEvents_Event
    End Interface

    <ComImport, Guid("89f21b4b-7b69-42d6-9115-53a437e5cf1b")>
    Public Interface Workbooks
        Inherits IEnumerable
    End Interface

    <ComImport, Guid("d30806fc-1dee-4197-860e-a297f93e2186")>
    Public Interface Workbook
        ReadOnly Property Application As Application
        ReadOnly Property Name As String
        ReadOnly Property Path As String
        ReadOnly Property FullName As String
        ReadOnly Property [ReadOnly] As Boolean
        Property Saved As Boolean
        Property Date1904 As Boolean
        ReadOnly Property Windows As Windows
        ReadOnly Property Worksheets As Sheets
        ReadOnly Property Names As Names
        ReadOnly Property CustomXMLParts As Microsoft.Office.Core.CustomXMLParts
    End Interface

    <ComImport, Guid("c379335d-8ab3-4123-99cd-4f7b53d9613b")>
    Public Interface Windows
        Inherits IEnumerable
    End Interface

    <ComImport, Guid("d3a2ef64-42b7-4331-9736-e1201ad72301")>
    Public Interface Window
        ReadOnly Property Hwnd As Integer
        ''' <summary>
        ''' Width is read-only in this stub, while Excel's Window.Width can also be set.
        ''' </summary>
        ReadOnly Property Width As Double
    End Interface

    <ComImport, Guid("d81e8a2c-4808-4402-b67a-689e25292dbf")>
    Public Interface Sheets
        Inherits IEnumerable
    End Interface

    <ComImport, Guid("185bf2e5-dbe9-4fa3-b43a-6d6c63c9b6ca")>
    Public Interface Worksheet
        ReadOnly Property Parent As Object
        ReadOnly Property CodeName As String
        Property Name As String
        ReadOnly Property ProtectContents As Boolean
        Property Visible As XlSheetVisibility
        ReadOnly Property Cells As Range
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
    End Interface

    <ComImport, Guid("3cd901cd-b7f6-4d20-9df7-e2d241578a01")>
    Public Interface Names
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Item(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name
        ''' <summary>
        ''' Add accepts only Name, RefersTo and Visible here, while the interop's Names.Add takes
        ''' further optional arguments after these three.
        ''' </summary>
        Function Add(Optional Name As Object = Nothing, Optional RefersTo As Object = Nothing, Optional Visible As Object = Nothing) As Name
    End Interface

    <ComImport, Guid("2bc13783-dceb-4c61-994b-3f4a088cc229")>
    Public Interface Name
        Property Name As String
        ReadOnly Property RefersToRange As Range
        Sub Delete()
    End Interface

    <ComImport, Guid("5cc5a77c-4488-4a91-8923-b38ded97dbc8")>
    Public Interface Areas
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("4c01c1b8-4c46-4523-9248-7592ac23776a")>
    Public Interface Interior
        <Dynamic> Property Color As <Dynamic> Object
        <Dynamic> Property Pattern As <Dynamic> Object
    End Interface

    <ComImport, Guid("ab9ab55b-d616-4339-a950-93d6a9d0e09a")>
    Public Interface Comment
        Function Text(Optional Value As Object = Nothing, Optional Start As Object = Nothing, Optional Overwrite As Object = Nothing) As String
        Sub Delete()
    End Interface

    <ComImport, Guid("0d785c42-6b50-48a7-b39d-401c59f2edb9")>
    Public Interface Range
        Inherits IEnumerable
        ReadOnly Property Worksheet As Worksheet
        ReadOnly Property Areas As Areas
        ReadOnly Property Cells As Range
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property Count As Integer
        <Dynamic> ReadOnly Property CountLarge As <Dynamic> Object
        <Dynamic> Default ReadOnly Property Item(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As <Dynamic> Object
        ReadOnly Property Row As Integer
        ReadOnly Property Column As Integer
        ReadOnly Property Offset(Optional RowOffset As Object = Nothing, Optional ColumnOffset As Object = Nothing) As Range
        ReadOnly Property Resize(Optional RowSize As Object = Nothing, Optional ColumnSize As Object = Nothing) As Range
        ReadOnly Property Address(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing,
            Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1, Optional External As Object = Nothing,
            Optional RelativeTo As Object = Nothing) As String
        ''' <summary>
        ''' MergeCells is read-only in this stub, unlike Excel, where setting it merges or unmerges
        ''' the range.
        ''' </summary>
        <Dynamic> ReadOnly Property MergeCells As <Dynamic> Object
        ReadOnly Property MergeArea As Range
        <Dynamic> ReadOnly Property HasArray As <Dynamic> Object
        <Dynamic> Property Value2 As <Dynamic> Object
        ''' <summary>
        ''' Value can only be read in this stub, while the interop's Range.Value is a read-write
        ''' parameterized property.
        ''' </summary>
        <Dynamic> ReadOnly Property Value(Optional RangeValueDataType As Object = Nothing) As <Dynamic> Object
        <Dynamic> ReadOnly Property Text As <Dynamic> Object
        <Dynamic> Property Formula As <Dynamic> Object
        <Dynamic> ReadOnly Property HasFormula As <Dynamic> Object
        <Dynamic> Property NumberFormat As <Dynamic> Object
        ReadOnly Property Interior As Interior
        ReadOnly Property Comment As Comment
        Function AddComment(Optional Text As Object = Nothing) As Comment
        Function SpecialCells(Type As XlCellType, Optional Value As Object = Nothing) As Range
        Function [Select]() As Object
        Function ClearContents() As Object
    End Interface

End Namespace

Namespace Microsoft.Office.Core

    <ComImport, Guid("65e1d07d-52b6-418d-8dcf-189435ed2c7b")>
    Public Interface CustomXMLParts
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Add(Optional XML As String = "", Optional SchemaCollection As Object = Nothing) As CustomXMLPart
        Function SelectByNamespace(NamespaceURI As String) As CustomXMLParts
    End Interface

    <ComImport, Guid("e7c4c979-db94-442b-a4ec-45adba6a3ce8")>
    Public Interface CustomXMLPart
        ReadOnly Property XML As String
        Sub Delete()
    End Interface

    ' The ribbon and task pane types of the Office library that the add-in calls.
    Public Enum MsoCTPDockPosition
        msoCTPDockPositionRight = 2
    End Enum

    <ComImport, Guid("000c0396-0000-0000-c000-000000000046")>
    Public Interface IRibbonExtensibility
        Function GetCustomUI(RibbonID As String) As String
    End Interface

    <ComImport, Guid("000c03a7-0000-0000-c000-000000000046")>
    Public Interface IRibbonUI
        Sub Invalidate()
    End Interface

    <ComImport, Guid("000c0395-0000-0000-c000-000000000046")>
    Public Interface IRibbonControl
        ReadOnly Property Id As String
        ReadOnly Property Tag As String
    End Interface

End Namespace
