/*
 * Confirmation screen shown after a password change. On load it fades the window in and pops the
 * success icon into view. Its login button plays a short press effect and fades the window out,
 * then opens the login window and closes this one.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Authh
{
    public partial class PasswordSuccessWindow : Window
    {
        public PasswordSuccessWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the Loaded event, so the animations start once SuccessIcon exists in the visual
        /// tree.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimations();
        }

        private void StartAnimations()
        {
            // Анимация появления
            DoubleAnimation fadeInAnimation = new DoubleAnimation();
            fadeInAnimation.From = 0;
            fadeInAnimation.To = 1;
            fadeInAnimation.Duration = TimeSpan.FromSeconds(0.8);
            this.BeginAnimation(Window.OpacityProperty, fadeInAnimation);

            // Анимация иконки успеха
            SuccessIcon.RenderTransform = new ScaleTransform();
            DoubleAnimation scaleAnimation = new DoubleAnimation();
            scaleAnimation.From = 0;
            scaleAnimation.To = 1;
            scaleAnimation.Duration = TimeSpan.FromSeconds(0.6);
            // With one oscillation, the elastic ease makes the icon swing past full size and
            // spring back before settling at 1 within the 0.6 seconds.
            scaleAnimation.EasingFunction = new ElasticEase
            {
                Oscillations = 1,
                Springiness = 4
            };
            SuccessIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            SuccessIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // Анимация нажатия кнопки
                button.RenderTransform = new ScaleTransform(1, 1);

                DoubleAnimation pressAnimation = new DoubleAnimation();
                pressAnimation.From = 1;
                pressAnimation.To = 0.95;
                pressAnimation.Duration = TimeSpan.FromSeconds(0.1);
                pressAnimation.AutoReverse = true;

                // Using the same animation on both axes keeps the press uniform: 1 to 0.95 over
                // 0.1 s and back, 0.2 s in all.
                button.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, pressAnimation);
                button.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, pressAnimation);
            }

            // Переход к окну входа
            DoubleAnimation fadeOutAnimation = new DoubleAnimation();
            fadeOutAnimation.From = 1;
            fadeOutAnimation.To = 0;
            fadeOutAnimation.Duration = TimeSpan.FromSeconds(0.5);
            // Login opens only when the fade completes. The press effect above runs alongside this
            // 0.5 s fade rather than before it.
            fadeOutAnimation.Completed += (s, args) =>
            {
                Login login = new Login();
                login.Show();
                this.Close();
            };
            this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
        }
    }
}
