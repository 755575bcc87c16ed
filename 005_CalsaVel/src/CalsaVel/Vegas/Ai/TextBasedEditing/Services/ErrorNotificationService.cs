using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using log4net;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Services
{
    /// <summary>
    /// Represents a notification message severity level
    /// </summary>
    public enum NotificationSeverity
    {
        /// <summary>
        /// Information message (neutral)
        /// </summary>
        Info,
        
        /// <summary>
        /// Warning message (potential issue)
        /// </summary>
        Warning,
        
        /// <summary>
        /// Error message (critical issue)
        /// </summary>
        Error
    }
    
    /// <summary>
    /// Represents a notification message
    /// </summary>
    public class NotificationMessage : INotifyPropertyChanged
    {
        private bool _isDismissed;
        
        /// <summary>
        /// Message text
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// Message severity
        /// </summary>
        public NotificationSeverity Severity { get; set; }
        
        /// <summary>
        /// Message timestamp
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Additional details (optional)
        /// </summary>
        public string Details { get; set; }
        
        /// <summary>
        /// Gets or sets whether this notification has been dismissed by the user
        /// </summary>
        public bool IsDismissed
        {
            get { return _isDismissed; }
            set 
            { 
                if (_isDismissed != value)
                {
                    _isDismissed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDismissed)));
                }
            }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public NotificationMessage(string message, NotificationSeverity severity, string details = null)
        {
            Message = message;
            Severity = severity;
            Details = details;
            Timestamp = DateTime.Now;
            IsDismissed = false;
        }
        
        /// <summary>
        /// Property changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
    
    /// <summary>
    /// Service for error and notification handling
    /// </summary>
    public class ErrorNotificationService : INotifyPropertyChanged
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ErrorNotificationService));
        private static ErrorNotificationService _instance;
        private static readonly object _lock = new object();
        
        private ObservableCollection<NotificationMessage> _notifications;
        
        /// <summary>
        /// Property changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Gets the singleton instance of the service
        /// </summary>
        public static ErrorNotificationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ErrorNotificationService();
                        }
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// Gets the collection of notification messages
        /// </summary>
        public ObservableCollection<NotificationMessage> Notifications
        {
            get { return _notifications; }
            private set
            {
                if (_notifications != value)
                {
                    _notifications = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notifications)));
                    
                    // Also notify of HasNotifications change
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNotifications)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasErrors)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasWarnings)));
                }
            }
        }
        
        /// <summary>
        /// Gets whether the service has any notifications
        /// </summary>
        public bool HasNotifications => Notifications?.Any(n => !n.IsDismissed) ?? false;
        
        /// <summary>
        /// Gets whether the service has any error notifications
        /// </summary>
        public bool HasErrors => Notifications?.Any(n => !n.IsDismissed && n.Severity == NotificationSeverity.Error) ?? false;
        
        /// <summary>
        /// Gets whether the service has any warning notifications
        /// </summary>
        public bool HasWarnings => Notifications?.Any(n => !n.IsDismissed && n.Severity == NotificationSeverity.Warning) ?? false;
        
        /// <summary>
        /// Constructor - invisible from code to force singleton usage
        /// </summary>
        private ErrorNotificationService()
        {
            Notifications = new ObservableCollection<NotificationMessage>();
            
            // Register for collection changes to update HasNotifications property
            Notifications.CollectionChanged += (s, e) =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNotifications)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasErrors)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasWarnings)));
            };
        }
        
        /// <summary>
        /// Logs an informational message
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="details">Optional details</param>
        public void LogInfo(string message, string details = null)
        {
            try
            {
                _logger.Info(message);
                if (!string.IsNullOrEmpty(details))
                {
                    _logger.Debug(details);
                }
                
                AddNotification(message, NotificationSeverity.Info, details);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log info message: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Logs a warning message
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="details">Optional details</param>
        public void LogWarning(string message, string details = null)
        {
            try
            {
                _logger.Warn(message);
                if (!string.IsNullOrEmpty(details))
                {
                    _logger.Debug(details);
                }
                
                AddNotification(message, NotificationSeverity.Warning, details);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log warning: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="exception">The exception that occurred</param>
        /// <param name="details">Optional details</param>
        public void LogError(string message, Exception exception = null, string details = null)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    throw new ArgumentNullException(nameof(message), "Error message cannot be null or empty");
                }
                
                if (exception != null)
                {
                    _logger.Error(message, exception);
                }
                else
                {
                    _logger.Error(message);
                }
                
                // Format details to include exception information
                string notificationDetails = details;
                if (exception != null)
                {
                    notificationDetails = string.IsNullOrEmpty(details) 
                        ? $"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}"
                        : $"{details}\n\n{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}";
                }
                
                AddNotification(message, NotificationSeverity.Error, notificationDetails);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to log error: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Adds a notification to the collection
        /// </summary>
        /// <param name="message">The message text</param>
        /// <param name="severity">The message severity</param>
        /// <param name="details">Optional details</param>
        private void AddNotification(string message, NotificationSeverity severity, string details = null)
        {
            var notification = new NotificationMessage(message, severity, details);
            
            // Ensure we're on the UI thread if there's a UI application
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Notifications.Add(notification);
                    
                    // Limit the number of notifications, dropping the oldest
                    while (Notifications.Count > 50)
                    {
                        Notifications.RemoveAt(0);
                    }
                });
            }
            else
            {
                Notifications.Add(notification);
                
                // Limit the number of notifications, dropping the oldest
                while (Notifications.Count > 50)
                {
                    Notifications.RemoveAt(0);
                }
            }
        }
        
        /// <summary>
        /// Dismisses a notification
        /// </summary>
        /// <param name="notification">The notification to dismiss</param>
        public void DismissNotification(NotificationMessage notification)
        {
            try
            {
                if (notification != null)
                {
                    notification.IsDismissed = true;
                    
                    // Actually remove if needed
                    Notifications.Remove(notification);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to dismiss notification: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Clears all notifications
        /// </summary>
        public void ClearAll()
        {
            try
            {
                if (System.Windows.Application.Current != null)
                {
                    // Ensure on UI thread
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Notifications.Clear();
                    });
                }
                else
                {
                    Notifications.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to clear notifications: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Clears dismissed notifications
        /// </summary>
        public void ClearDismissed()
        {
            try
            {
                // Create a copy to avoid collection modified exceptions
                var dismissedNotifications = Notifications.Where(n => n.IsDismissed).ToList();
                foreach (var notification in dismissedNotifications)
                {
                    Notifications.Remove(notification);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to clear dismissed notifications: {ex.Message}", ex);
            }
        }
    }
}
