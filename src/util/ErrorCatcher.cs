/*
 * Hooks four global exception events, after Init is called with the WPF application, and writes
 * each exception to Logger. Unobserved task exceptions are marked observed and UI-thread
 * exceptions are marked handled, so neither ends the process by default. AppDomain unhandled
 * exceptions are only logged. If a handler's own logging throws, it logs that failure through
 * Logger as well. Each call to Init adds all four handlers again, so a second call would log every
 * exception twice.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace print_helper.util
{
    public class ErrorCatcher
    {
        public static void Init(Application app)
        {
            //任务执行的时候出现的异常,并且没有被观察到,也没有销毁
            TaskScheduler.UnobservedTaskException += TaskSchedulerException;
            //处理没有捕获的异常
            AppDomain.CurrentDomain.UnhandledException += AppUnhandledException;
            //UI线程未捕获异常
            app.DispatcherUnhandledException += UiThreadUnhandledException;
            //监控所有first Chance Exception
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
        }

        /// <summary>
        /// Per-thread flag, so a guard set on one thread never hides exceptions thrown on another;
        /// it starts false on every thread.
        /// </summary>
        [ThreadStatic]
        private static bool inFirstChance;

        /// <summary>
        /// Fires for every thrown exception, including ones caught later, so the log also records
        /// handled errors; only the stack trace is written. An exception thrown while this thread
        /// is already logging one is not logged again.
        /// </summary>
        private static void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            if (inFirstChance)
            {
                return;
            }
            inFirstChance = true;
            try
            {
                // Only the stack trace is written, without message or type; when the trace is
                // absent, null is passed to Logger.Log.
                Logger.Log(e.Exception?.StackTrace?.ToString());
            }
            catch (Exception exception)
            {
                Logger.Log(exception.Message + "\n" + exception.StackTrace);
            }
            finally
            {
                // Cleared in finally, so even a failed log leaves this thread ready to record its
                // next exception.
                inFirstChance = false;
            }
        }


        private static void TaskSchedulerException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                Logger.Log(e.Exception.Message + "\n" + e.Exception.StackTrace);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // In finally, so the exception is marked observed even when both logging attempts
                // throw.
                e.SetObserved();
            }
        }

        private static void UiThreadUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Logger.Log(e.Exception.Message + "\n" + e.Exception.StackTrace);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // Marking it handled keeps the dispatcher from treating the exception as fatal, so
                // the application keeps running after logging.
                e.Handled = true;
            }
        }

        private static void AppUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object; ToString gives type, message and stack for
                // an Exception. This event has no handled flag, so logging is all it does.
                Logger.Log(e.ExceptionObject.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
