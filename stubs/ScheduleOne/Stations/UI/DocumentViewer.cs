// Stand-in for Il2CppScheduleOne.UI.DocumentViewer: the viewer that opens one of its document pages by name.
namespace Il2CppScheduleOne.UI;

public class DocumentViewer : Il2CppScheduleOne.DevUtilities.Singleton<DocumentViewer>
{
    public DocumentViewerPage[] Documents = new DocumentViewerPage[0];
    public DocumentViewerPage OpenPage;
    public bool IsOpen;

    public void Open(string documentName)
    {
        foreach (var page in Documents)
        {
            if (page != null && page.Name == documentName)
            {
                OpenPage = page;
                IsOpen = true;
                page.gameObject.SetActive(true);
                page.OnPageViewed?.Invoke();
                return;
            }
        }
    }

    public void Close()
    {
        if (OpenPage != null)
        {
            OpenPage.gameObject.SetActive(false);
        }
        OpenPage = null;
        IsOpen = false;
    }
}
