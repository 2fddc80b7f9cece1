// Stand-in for the DataVectorInterfaces library (typed data vectors of the analysis results), which
// no registry serves: a vector of typed axes, each holding its values.
using System.Collections.Generic;
using System.Linq;

namespace DataVectorInterfaces
{
    public enum DimensionTypes
    {
        Concentration,
        RawIntensity
    }

    public interface IAxis
    {
        DimensionTypes DimensionType { get; }

        void GetData(out double[] data);
    }

    public interface IDataVector
    {
        /// <summary>
        /// Gives the vector's axis of the type, or null when it has none.
        /// </summary>
        void GetAxisByType(DimensionTypes dimensionType, out IAxis axis);
    }

    public class Axis : IAxis
    {
        private readonly double[] _data;

        public Axis(DimensionTypes dimensionType, double[] data)
        {
            DimensionType = dimensionType;
            _data = data;
        }

        public DimensionTypes DimensionType { get; }

        public void GetData(out double[] data) => data = (double[])_data.Clone();
    }

    public class DataVector : IDataVector
    {
        public List<IAxis> Axes { get; } = new List<IAxis>();

        public void GetAxisByType(DimensionTypes dimensionType, out IAxis axis) => axis = Axes.FirstOrDefault(a => a.DimensionType == dimensionType);
    }
}
