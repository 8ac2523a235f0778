/*
 * A bindable task-list row: setting FilePath or State stores the value and raises PropertyChanged
 * with that property's name.
 */
using System.ComponentModel;

namespace NSPdfSignCom
{
    /// <summary>
    /// 任务列表中的一行：文件路径与处理状态。状态由工作线程修改，表格随之刷新。
    /// </summary>
    public class Task : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set
            {
                // The event fires even when the value is unchanged; the same holds for State.
                filePath = value;
                OnPropertyChanged("FilePath");
            }
        }

        private string state;
        public string State
        {
            get { return state; }
            set
            {
                state = value;
                OnPropertyChanged("State");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a handler removed on another thread between the
            // check and the call cannot be invoked as null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
