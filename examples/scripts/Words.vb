Imports System.Text

Namespace Samples
	''' <summary>
	''' A sample script: StatitInit is handed the host object, and Go() prints a joined list.
	''' </summary>
	Public Class Words
		Private m_host As ISWDotNet

		Public Sub StatitInit(host As ISWDotNet)
			m_host = host
		End Sub

		Public Sub Go()
			Dim text As New StringBuilder()
			For i As Integer = 1 To 5
				text.Append(i * i).Append(" ")
			Next
			Console.WriteLine("Host object: " & m_host.GetType().Name)
			Console.WriteLine("Squares: " & text.ToString().Trim())
		End Sub
	End Class
End Namespace
