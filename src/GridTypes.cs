using UnityEngine;

namespace SmartBuild
{
    // The three directions a grid repeats along: columns run along x, rows along z, layers along y.
    internal enum GridAxis
    {
        Columns,
        Rows,
        Layers
    }

    // The three turns about a piece's own axes: yaw about y, pitch about x, roll about z.
    internal enum TurnAxis
    {
        Yaw,
        Pitch,
        Roll
    }

    // Which run of cells is slid along which world axis.
    internal enum StaggerAxis
    {
        /// <summary>
        /// For each world axis, only the two runs not already lying along it can slide along it: x
        /// takes rows and layers.
        /// </summary>
        RowsAlongX,
        LayersAlongX,
        ColumnsAlongZ,
        LayersAlongZ,
        ColumnsAlongY,
        RowsAlongY
    }

    // The step from one cell to the next along each of the grid's axes.
    internal struct Steps
    {
        public Vector3 X, Y, Z;
    }
}
