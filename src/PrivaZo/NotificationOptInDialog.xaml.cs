/*
 * Asks whether the user wants notifications, stores the answer in UserWantsNotifications and
 * closes; the preview button shows sample toasts and leaves the dialog open, so the caller reads
 * the property after the window closes.
 */
using System.Windows;

namespace PrivaZo
{
    public partial class NotificationOptInDialog : Window
    {
        /// <summary>
        /// Stays false unless Yes is clicked, so closing the window any other way reads as a
        /// refusal.
        /// </summary>
        public bool UserWantsNotifications { get; private set; }

        public NotificationOptInDialog()
        {
            InitializeComponent();
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            UserWantsNotifications = true;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            UserWantsNotifications = false;
            Close();
        }

        private void OnPreviewClick(object sender, RoutedEventArgs e)
        {
            // Show preview toasts to demonstrate what they'll look like
            ToastNotificationWindow.ShowPatchNotification(1009, 1010);
            ToastNotificationWindow.ShowEventNotification("Guild War", "La guerra comienza pronto. ¡Prepará tu equipo!", 1, "5min");
        }
    }
}
