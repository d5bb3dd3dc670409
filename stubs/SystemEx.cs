// Stand-in for the host program's system extensions library (WELNEVEL.SystemEx), written from the
// plug-in's calls: coordinates, singletons, small extensions, the Access loader and RelayCommand.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// A WGS84 position in degrees.
    /// </summary>
    public class Coordinate
    {
        private const double EARTH_RADIUS = 6371000.0;

        public Coordinate(double longitude, double latitude)
        {
            Longitude = longitude;
            Latitude = latitude;
        }

        public double Longitude { get; private set; }

        public double Latitude { get; private set; }

        /// <summary>
        /// Great-circle distance in metres (haversine).
        /// </summary>
        public double Distance(Coordinate other)
        {
            double dLat = ToRadians(other.Latitude - Latitude);
            double dLon = ToRadians(other.Longitude - Longitude);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(ToRadians(Latitude)) * Math.Cos(ToRadians(other.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EARTH_RADIUS * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }

    public static class Singleton<T> where T : new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Raises PropertyChanged with the name of the property that the expression reads; the
        /// sender is the object that holds it.
        /// </summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null)
                return;

            var member = (MemberExpression)property.Body;
            object sender = member.Expression is ConstantExpression owner ? owner.Value : null;
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}

namespace WELNEVEL.SystemEx.Extension.StringExtensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces each $(NAME) with the environment variable NAME.
        /// </summary>
        public static string EvaluateEnvironmentVariables(this string text)
        {
            return Regex.Replace(text, @"\$\((\w+)\)", m => Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? string.Empty);
        }
    }
}

namespace WELNEVEL.SystemEx.IO
{
    /// <summary>
    /// Reads tables of an Access file through the Jet provider, where Windows has that driver.
    /// </summary>
    public class MdbLoader
    {
        private readonly string _fileName;

        public MdbLoader(string fileName)
        {
            _fileName = fileName;
        }

        public DataTable LoadDataTable(string table)
        {
            var builder = new OleDbConnectionStringBuilder { Provider = "Microsoft.Jet.OLEDB.4.0", DataSource = _fileName };
            using (var connection = new OleDbConnection(builder.ConnectionString))
            using (var adapter = new OleDbDataAdapter("SELECT * FROM [" + table.Replace("]", "]]") + "]", connection))
            {
                var dataTable = new DataTable(table);
                adapter.Fill(dataTable);
                return dataTable;
            }
        }
    }
}

namespace WELNEVEL.SystemEx.WPF
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
