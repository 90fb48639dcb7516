Option Explicit

' The workbook's own OpenAI client: =AskOpenAI("Your question") in a cell or from VBA.
' The API key comes from OPENAI_API_KEY, or from the cell OPENAI_KEY_CELL names (e.g. "Sheet1!B1").
Public Const OPENAI_API_KEY As String = ""
Public Const OPENAI_KEY_CELL As String = ""
Public Const OPENAI_BASE_URL As String = "https://api.openai.com/v1"
Public Const OPENAI_MODEL As String = "gpt-3.5-turbo"

Public Function AskOpenAI(ByVal sPrompt As String, Optional ByVal sSystem As String = "") As String
    Dim oRequest As New clsOpenAIRequest
    If sSystem <> "" Then oRequest.AddMessage "system", sSystem
    oRequest.AddMessage "user", sPrompt
    AskOpenAI = oRequest.Send(OpenAIApiKey())
End Function

Public Function OpenAIApiKey() As String
    If OPENAI_KEY_CELL <> "" Then
        OpenAIApiKey = CStr(Application.Range(OPENAI_KEY_CELL).Value)
    Else
        OpenAIApiKey = OPENAI_API_KEY
    End If
End Function
