namespace OSViewer.Remote.Local;

/// <summary>Display names for the common user folders.</summary>
public sealed record LocalFolderLabels(
    string Videos = "동영상",
    string Music = "음악",
    string Pictures = "사진",
    string Downloads = "다운로드",
    string Desktop = "바탕 화면");
