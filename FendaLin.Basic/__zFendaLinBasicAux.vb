' The auxiliary module that NetDllName compiles into every macro project. NetDllName fills in
' the markers: the project's values, the extension objects, and one lookup case per module.
Option Strict Off
Option Explicit On

Imports System

Public Module __zFendaLinBasicAux
    Public Const __zProjectName As String = "{{ProjectName}}"
    Public Const __zCompileId As String = "{{CompileId}}"
    Public Const __zMacroDir As String = "{{MacroDir}}"
    Public Const __zDebug As Boolean = {{Debug}}

    ' The macro's Debug object, the command CallMain was given, the factory's callback and the
    ' extension objects that the generated Friend fields read by index.
    Public Debug As Object
    Public __zCommand As String
    Friend __zCallback As Object
    Friend __zExtensions As Object()
    Private __zModuleInfos({{FileCount}}) As Object

    Public Sub __zInitialize(Debug As Object)
        __zFendaLinBasicAux.Debug = Debug
        __zCallback = System.AppDomain.CurrentDomain.GetData("FendaLin.Basic.__zCallback")
        __zExtensions = __zCallback.Extensions
    End Sub

    Public Sub __zCallMain(Command As String)
        __zCommand = Command
        {{EntryPoint}}
    End Sub

    Public Sub __zTerminate()
'{{ExtensionsTerminate}}
    End Sub

    Public Function __zCreateModuleInfo(ModuleNumber As Integer, MacroName As String, HiddenLines As Integer,
                                        LineStarts As Integer(), VbLineStarts As Integer(), VBLookup As Integer()) As Object
        Return __zCallback.CreateModuleInfo(ModuleNumber, MacroName, HiddenLines, LineStarts, VbLineStarts, VBLookup)
    End Function

    Public Function __zGetModuleInfo(index As Integer) As Object
        Select Case index
'{{ModuleInfoLookup}}
            Case {{Index}}
                If __zModuleInfos({{Index}}) Is Nothing Then __zModuleInfos({{Index}}) = {{Namespace}}.__zScript.__zModuleInfo()
'{{ModuleInfoLookup}}
            Case Else
                Return Nothing
        End Select
        Return __zModuleInfos(index)
    End Function

    Public Function __zMapLocation(index As Integer, line As Integer, offset As Integer) As Object
        Dim info As Object = __zGetModuleInfo(index)
        If info Is Nothing Then Return Nothing
        info.MapLocation(line, offset)
        Return New Object() {info.MacroName, line, offset}
    End Function
End Module

' The project-wide extension objects. They stand apart from __zFendaLinBasicAux, whose
' initialization must not read __zExtensions before __zInitialize has set it.
Public Module __zFendaLinBasicExtensions
'{{Extensions}}
End Module

' Ends a macro the way its host ends it; CallMain takes it as a normal end.
Public Class __zTerminatedException
    Inherits System.Exception
End Class
