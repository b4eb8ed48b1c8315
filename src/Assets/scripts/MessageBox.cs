/*
 * A message box component: Show stores the three texts and activates its object, Hide deactivates
 * it, and a left-button click runs the callback last given to setLeftBtnDelegate.
 */
using UnityEngine;

public class MessageBox : MonoBehaviour
{
    public string message = "";
    public string leftButtonText = "";
    public string rightButtonText = "";

    private System.Action leftBtnDelegate;

    public void Show(string message, string leftButtonText, string rightButtonText)
    {
        this.message = message;
        this.leftButtonText = leftButtonText;
        this.rightButtonText = rightButtonText;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void setLeftBtnDelegate(System.Action callback)
    {
        leftBtnDelegate = callback;
    }

    //Called by the left button's click
    public void OnLeftButtonClick()
    {
        // A click before any delegate is set does nothing.
        if (leftBtnDelegate != null)
        {
            leftBtnDelegate();
        }
    }
}
