// 替代品：Composite Application Library (Prism 2) 的 DelegateCommand<T>，任何包源都不提供该库。
// 只含本项目调用的成员：构造函数与 ICommand 的成员。
using System;
using System.Windows.Input;

namespace Microsoft.Practices.Composite.Presentation.Commands
{
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        /// <summary>
        /// Never raised here, unlike Prism, where RaiseCanExecuteChanged raises it; controls never
        /// re-query CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecuteMethod == null || canExecuteMethod((T)parameter);
        }

        public void Execute(object parameter)
        {
            executeMethod((T)parameter);
        }
    }
}
