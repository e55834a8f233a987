/*
 * Maps and layers are plain lists with no data behind them: each layer is built from a name (and a
 * workspace) and reports a fixed dataset type, whereas ArcObjects layers are created empty and
 * read these from the dataset they are given.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface ILayer
    {
        string Name { get; set; }
    }

    public interface ICompositeLayer
    {
        int Count { get; }
        ILayer get_Layer(int index);
    }

    public interface IRasterLayer
    {
    }

    public interface IRasterCatalogLayer
    {
    }

    public interface IMap
    {
        string Name { get; set; }
        int LayerCount { get; }
        ILayer get_Layer(int index);
        void AddLayer(ILayer layer);
    }

    public interface IMaps
    {
        int Count { get; }
        IMap this[int index] { get; }
    }

    /// <summary>A data frame: its layers, top first.</summary>
    public class Map : IMap
    {
        private readonly List<ILayer> _layers = new List<ILayer>();

        public Map(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public int LayerCount
        {
            get { return _layers.Count; }
        }

        public ILayer get_Layer(int index)
        {
            return _layers[index];
        }

        public void AddLayer(ILayer layer)
        {
            _layers.Insert(0, layer);
        }
    }

    public class Maps : IMaps
    {
        private readonly List<IMap> _maps = new List<IMap>();

        public int Count
        {
            get { return _maps.Count; }
        }

        public IMap this[int index]
        {
            get { return _maps[index]; }
        }

        public void Add(IMap map)
        {
            _maps.Add(map);
        }

        public void Clear()
        {
            _maps.Clear();
        }
    }

    /// <summary>A layer over a feature class of a geodatabase.</summary>
    public class FeatureLayer : ILayer, IDataset
    {
        public FeatureLayer(string name, IWorkspace workspace)
        {
            Name = name;
            Workspace = workspace;
        }

        public string Name { get; set; }

        public esriDatasetType Type
        {
            get { return esriDatasetType.esriDTFeatureClass; }
        }

        public IWorkspace Workspace { get; private set; }
    }

    /// <summary>A layer over a raster dataset: a dataset, but not one edited in ArcMap.</summary>
    public class RasterLayer : ILayer, IRasterLayer, IDataset
    {
        public RasterLayer(string name, IWorkspace workspace)
        {
            Name = name;
            Workspace = workspace;
        }

        public string Name { get; set; }

        public esriDatasetType Type
        {
            get { return esriDatasetType.esriDTRasterDataset; }
        }

        public IWorkspace Workspace { get; private set; }
    }

    /// <summary>A layer over a raster catalog stored in a geodatabase.</summary>
    public class RasterCatalogLayer : ILayer, IRasterCatalogLayer, IDataset
    {
        public RasterCatalogLayer(string name, IWorkspace workspace)
        {
            Name = name;
            Workspace = workspace;
        }

        public string Name { get; set; }

        public esriDatasetType Type
        {
            get { return esriDatasetType.esriDTRasterCatalog; }
        }

        public IWorkspace Workspace { get; private set; }
    }

    /// <summary>A group of layers shown as one.</summary>
    public class GroupLayer : ILayer, ICompositeLayer
    {
        private readonly List<ILayer> _layers = new List<ILayer>();

        public GroupLayer(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public int Count
        {
            get { return _layers.Count; }
        }

        public ILayer get_Layer(int index)
        {
            return _layers[index];
        }

        public void Add(ILayer layer)
        {
            _layers.Add(layer);
        }
    }
}
