// Stand-in for the map library (ThinkGeo.MapSuite.Core): layers and feature sources over point
// shape files. The .shp, .shx and .dbf files are written and read for real through
// NetTopologySuite.IO.Esri.Shapefile, so other GIS tools open them; column values go in and come
// back as text.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using NtsPoint = NetTopologySuite.Geometries.Point;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// Imitates MapSuite's point shape-file layer and feature source. Features added inside a
    /// transaction are held in memory until commit rewrites the whole file with the old and new
    /// features together. Every read opens the file again, and only point shapes are handled.
    /// </summary>
    public enum ShapeFileType
    {
        Point
    }

    public enum ShapeFileReadWriteMode
    {
        ReadOnly,
        ReadWrite
    }

    public enum ReturningColumnsType
    {
        NoColumns,
        AllColumns
    }

    public enum OverwriteMode
    {
        Overwrite
    }

    public enum DbfColumnType
    {
        Character,
        Numeric
    }

    public class DbfColumn
    {
        public DbfColumn(string columnName, DbfColumnType columnType, int length, int decimalLength)
        {
            ColumnName = columnName;
            ColumnType = columnType;
            Length = length;
            DecimalLength = decimalLength;
        }

        public string ColumnName { get; private set; }

        public DbfColumnType ColumnType { get; private set; }

        public int Length { get; private set; }

        public int DecimalLength { get; private set; }
    }

    public abstract class Layer
    {
        protected Layer()
        {
            IsVisible = true;
        }

        public bool IsVisible { get; set; }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            OpenCore();
            IsOpen = true;
        }

        public void Close()
        {
            CloseCore();
            IsOpen = false;
        }

        protected virtual void OpenCore()
        {
        }

        protected virtual void CloseCore()
        {
        }

        /// <summary>
        /// Draws nothing: the renderer is not rebuilt.
        /// </summary>
        protected virtual void DrawCore(GeoCanvas canvas, Collection<SimpleCandidate> labelsInAllLayers)
        {
        }
    }

    /// <summary>
    /// A feature layer over one shape file.
    /// </summary>
    public class ShapeFileFeatureLayer : Layer
    {
        public ShapeFileFeatureLayer()
            : this(null, ShapeFileReadWriteMode.ReadOnly)
        {
        }

        public ShapeFileFeatureLayer(string shapePathFileName, ShapeFileReadWriteMode readWriteMode)
        {
            FeatureSource = new ShapeFileFeatureSource(shapePathFileName, readWriteMode);
            QueryTools = new QueryTools(FeatureSource);
            ZoomLevelSet = new ZoomLevelSet();
        }

        public string ShapePathFileName
        {
            get { return FeatureSource.ShapePathFileName; }
            set { FeatureSource.ShapePathFileName = value; }
        }

        public ShapeFileFeatureSource FeatureSource { get; private set; }

        public QueryTools QueryTools { get; private set; }

        public ZoomLevelSet ZoomLevelSet { get; private set; }

        protected override void OpenCore()
        {
            FeatureSource.Open();
        }

        protected override void CloseCore()
        {
            FeatureSource.Close();
        }

        /// <summary>
        /// An empty point file set with those columns.
        /// </summary>
        public static void CreateShapeFile(ShapeFileType shapeType, string shapePathFileName, IEnumerable<DbfColumn> columns)
        {
            DbfField[] fields = columns.Select(c => c.ColumnType == DbfColumnType.Character
                ? (DbfField)new DbfCharacterField(c.ColumnName, c.Length)
                : new DbfNumericDoubleField(c.ColumnName, c.Length, c.DecimalLength)).ToArray();
            ShapeFileFeatureSource.WriteFile(shapePathFileName, new ShapefileWriterOptions(ShapeType.Point, fields), new Feature[0]);
        }

        /// <summary>
        /// Nothing to build: the stand-in reads the .shp itself and keeps no spatial index.
        /// </summary>
        public static void BuildIndexFile(string shapePathFileName)
        {
        }
    }

    /// <summary>
    /// The features of one shape file. With an open Projection, added shapes are converted from
    /// the map's SRS to the stored one, and shapes read are converted to the map's SRS.
    /// </summary>
    public class ShapeFileFeatureSource
    {
        private readonly List<Feature> _addedFeatures = new List<Feature>();

        /// <summary>
        /// This stub does not keep the read/write mode, so a source opened ReadOnly still accepts a
        /// transaction and commits it. MapSuite instead opens the files for writing only in
        /// ReadWrite mode.
        /// </summary>
        public ShapeFileFeatureSource(string shapePathFileName, ShapeFileReadWriteMode readWriteMode)
        {
            ShapePathFileName = shapePathFileName;
        }

        public string ShapePathFileName { get; set; }

        public Projection Projection { get; set; }

        public bool IsOpen { get; private set; }

        public bool IsInTransaction { get; private set; }

        private bool IsProjected
        {
            get { return Projection != null && Projection.IsOpen; }
        }

        public void Open()
        {
            if (!File.Exists(ShapePathFileName))
                throw new FileNotFoundException("Shape file not found", ShapePathFileName);
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Needs an open source, as every caller opens it first.
        /// </summary>
        public void BeginTransaction()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The feature source is not open");
            _addedFeatures.Clear();
            IsInTransaction = true;
        }

        public void AddFeature(BaseShape shape, IDictionary<string, string> columnValues)
        {
            if (!IsInTransaction)
                throw new InvalidOperationException("AddFeature needs a transaction");
            _addedFeatures.Add(new Feature(IsProjected ? Projection.ConvertToInternalProjection(shape) : shape, columnValues));
        }

        public void AddFeature(Feature feature)
        {
            AddFeature(feature.GetShape(), feature.ColumnValues);
        }

        /// <summary>
        /// Appends the added features to the file. Like a rollback, it needs a transaction, which
        /// is why callers check IsInTransaction first.
        /// </summary>
        public void CommitTransaction()
        {
            if (!IsInTransaction)
                throw new InvalidOperationException("No transaction is in progress");

            ShapefileWriterOptions options;
            List<Feature> features = ReadFile(ShapePathFileName, out options);
            features.AddRange(_addedFeatures);
            WriteFile(ShapePathFileName, options, features);
            RollbackTransaction();
        }

        /// <summary>
        /// Drops the added features.
        /// </summary>
        public void RollbackTransaction()
        {
            if (!IsInTransaction)
                throw new InvalidOperationException("No transaction is in progress");
            _addedFeatures.Clear();
            IsInTransaction = false;
        }

        public Collection<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return new Collection<Feature>(ReadFeatures(returningColumnsType == ReturningColumnsType.AllColumns ? null : new string[0]));
        }

        /// <summary>
        /// An empty copy of the source with its columns.
        /// </summary>
        public static void CloneShapeFileStructure(string sourceShapePathFileName, string targetShapePathFileName, OverwriteMode overwriteMode)
        {
            ShapefileWriterOptions options;
            ReadFile(sourceShapePathFileName, out options);
            WriteFile(targetShapePathFileName, options, new Feature[0]);
        }

        /// <summary>
        /// The features in the map's SRS with the columns asked for (all of them when null).
        /// </summary>
        internal List<Feature> ReadFeatures(IEnumerable<string> columns)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The feature source is not open");

            ShapefileWriterOptions options;
            return ReadFile(ShapePathFileName, out options).Select(f => new Feature(
                IsProjected ? Projection.ConvertToExternalProjection(f.GetShape()) : f.GetShape(),
                columns == null ? f.ColumnValues : f.ColumnValues.Where(c => columns.Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value))).ToList();
        }

        private static List<Feature> ReadFile(string shapePathFileName, out ShapefileWriterOptions options)
        {
            var features = new List<Feature>();
            using (var reader = Shapefile.OpenRead(shapePathFileName))
            {
                options = new ShapefileWriterOptions(reader);
                while (reader.Read())
                {
                    // Any geometry other than a point makes this cast throw, because the stub
                    // handles point files only. MapSuite also reads line and polygon files.
                    var point = (NtsPoint)reader.Geometry;
                    var values = new Dictionary<string, string>();
                    foreach (DbfField field in reader.Fields)
                    {
                        values[field.Name] = field.Value is IFormattable number ? number.ToString(null, CultureInfo.CurrentCulture) : Convert.ToString(field.Value).Trim();
                    }
                    features.Add(new Feature(new PointShape(point.X, point.Y), values));
                }
            }
            return features;
        }

        internal static void WriteFile(string shapePathFileName, ShapefileWriterOptions options, IEnumerable<Feature> features)
        {
            using (var writer = Shapefile.OpenWrite(shapePathFileName, options))
            {
                foreach (Feature feature in features)
                {
                    var point = (PointShape)feature.GetShape();
                    writer.Geometry = new NtsPoint(point.X, point.Y);
                    foreach (DbfField field in writer.Fields)
                    {
                        string text;
                        feature.ColumnValues.TryGetValue(field.Name, out text);
                        field.Value = string.IsNullOrEmpty(text) ? null
                            : field.FieldType == DbfType.Character ? (object)text
                            : double.Parse(text, CultureInfo.CurrentCulture);
                    }
                    writer.Write();
                }
            }
        }
    }

    public class QueryTools
    {
        private readonly ShapeFileFeatureSource _featureSource;

        internal QueryTools(ShapeFileFeatureSource featureSource)
        {
            _featureSource = featureSource;
        }

        /// <summary>
        /// The features within the radius of the point, nearest first, at most maxItemsToFind, in
        /// map coordinates.
        /// </summary>
        public Collection<Feature> GetFeaturesNearestTo(PointShape targetShape, GeographyUnit unitOfData, int maxItemsToFind, IEnumerable<string> returningColumnNames, double searchRadius, DistanceUnit unitOfSearchRadius)
        {
            // This stub ignores unitOfData and unitOfSearchRadius and compares plain planar
            // distances in map units against searchRadius. MapSuite instead converts the radius by
            // the given distance and geography units. For example, a radius of 500 meant as metres
            // on a degree-based map admits every point here.
            var nearest = _featureSource.ReadFeatures(returningColumnNames)
                .Select(f => new { Feature = f, Distance = ((PointShape)f.GetShape()).DistanceTo(targetShape) })
                .Where(f => f.Distance <= searchRadius)
                .OrderBy(f => f.Distance)
                .Take(maxItemsToFind)
                .Select(f => f.Feature);
            return new Collection<Feature>(nearest.ToList());
        }
    }
}
