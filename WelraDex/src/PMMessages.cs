using System;
using System.Windows;

namespace WelraDex
{
    /// <summary>
    /// Central message boxes so that all dialogs share the same captions; the overloads taking an
    /// exception log at DEBUG level before showing.
    /// </summary>
    public static class PMMessages
    {
        /// <summary>
        /// Displays an error message box.
        /// </summary>
        public static void ShowErrorMessage()
        {
            // Generic text for when no user-facing detail is available.
            ShowErrorMessage("An error has occurred. Please try again or contact support if the error persists.");
        }

        /// <summary>
        /// Displays an error message box with the exception details.
        /// </summary>
        /// <param name="ex">The exception to display.</param>
        public static void ShowErrorMessage(Exception ex)
        {
            // The exception details go only to the log; the user sees just the generic message.
            Logger.Log(ex, Logger.Type.DEBUG);

            ShowErrorMessage();
        }

        /// <summary>
        /// Displays an error message box with the provided message.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <returns>The result of the message box.</returns>
        public static MessageBoxResult ShowErrorMessage(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return MessageBox.Show(message, "Error", buttons);
        }

        /// <summary>
        /// Logs the exception but shows the caller's message instead of the exception text.
        /// </summary>
        public static MessageBoxResult ShowErrorMessage(Exception ex, string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            Logger.Log(ex, Logger.Type.DEBUG);

            return ShowErrorMessage(message, buttons);
        }

        public static MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return MessageBox.Show(message, "Info", buttons);
        }

        public static MessageBoxResult ShowWarning(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return MessageBox.Show(message, "Warning", buttons);
        }

        /// <summary>
        /// Displays a success message box.
        /// </summary>
        /// <param name="message">The success message.</param>
        public static void ShowSuccess(string message)
        {
            MessageBox.Show(message, "Success");
        }
    }
}
