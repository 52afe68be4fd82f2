Imports System.Text

Sub Main()
    Dim sb As New StringBuilder()
    For i As Integer = 1 To 3
        sb.Append(i).Append(" ")
    Next
    Debug.Print("Hello from " & Host.Name & ": " & sb.ToString().Trim())
    Debug.Print("Squares: " & Square(4) & ", " & Square(5))
End Sub

Function Square(n As Integer) As Integer
    Return n * n
End Function
