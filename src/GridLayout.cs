using System;
using UnityEngine;

namespace SmartBuild
{
    // The counts, steps, turns, pivots and staggers of a grid, kept as one plain value from which the cells are
    // derived.
    internal sealed class GridShape
    {
        /// <summary>
        /// A negative count walks the chain the other way from the anchor.
        /// </summary>
        public int Cols = 1;
        public int Rows = 1;
        public int Layers = 1;
        public Steps Steps;
        public Vector3 ColumnTurn;
        public Vector3 RowTurn;
        public Vector3 LayerTurn;
        /// <summary>
        /// A pivot is the fraction of each step at which the turn hinges, and 0.5 puts the hinge at
        /// the step's middle.
        /// </summary>
        public float PivotX = 0.5f;
        public float PivotY = 0.5f;
        public float PivotZ = 0.5f;
        public float StaggerX;
        public float StaggerY;
        public float StaggerZ;
        public float StaggerLayerZ;
        public float StaggerColumnY;
        public float StaggerRowY;
    }

    // Where each cell of a grid goes relative to its anchor. Columns, rows and layers each form a chain of steps
    // with a turn between them, and the cell's offset is folded through the column, row and layer chains in turn.
    internal sealed class GridLayout
    {
        public readonly int Cols;
        public readonly int Rows;
        public readonly int Layers;

        // The shape and the precomputed offsets and turns of each chain.
        private readonly GridShape _shape;
        private readonly Vector3[] _colOffset;
        private readonly Vector3[] _rowOffset;
        private readonly Vector3[] _layerOffset;

        private readonly Quaternion[] _colTurn;
        private readonly Quaternion[] _rowTurn;
        private readonly Quaternion[] _layerTurn;

        // The number of cells, from the absolute counts.
        public int Count
        {
            get { return GridMath.CellCount(Cols, Rows, Layers); }
        }

        /// <summary>
        /// This overload sets only yaw turns for columns and rows, gives layers no turn, and leaves
        /// PivotY at 0.5.
        /// </summary>
        public GridLayout(int cols, int rows, int layers, Steps steps, float rotation, float staggerX, float staggerY, float staggerZ,
            float rowRotation = 0f, float pivotX = 0.5f, float pivotZ = 0.5f, float staggerLayerZ = 0f,
            float staggerColumnY = 0f, float staggerRowY = 0f)
            : this(new GridShape
            {
                Cols = cols, Rows = rows, Layers = layers, Steps = steps,
                ColumnTurn = new Vector3(0f, rotation, 0f), RowTurn = new Vector3(0f, rowRotation, 0f),
                PivotX = pivotX, PivotZ = pivotZ,
                StaggerX = staggerX, StaggerY = staggerY, StaggerZ = staggerZ,
                StaggerLayerZ = staggerLayerZ, StaggerColumnY = staggerColumnY, StaggerRowY = staggerRowY
            })
        {
        }

        public GridLayout(GridShape shape)
        {
            _shape = shape;
            Cols = shape.Cols;
            Rows = shape.Rows;
            Layers = shape.Layers;
            // Columns step along X, rows along Z, and layers along Y.
            BuildChain(shape.Cols, shape.Steps.X, shape.ColumnTurn, shape.PivotX, out _colOffset, out _colTurn);
            BuildChain(shape.Rows, shape.Steps.Z, shape.RowTurn, shape.PivotZ, out _rowOffset, out _rowTurn);
            BuildChain(shape.Layers, shape.Steps.Y, shape.LayerTurn, shape.PivotY, out _layerOffset, out _layerTurn);
        }

        // The offsets and turns along one chain of cells: offset i is the sum of every step before cell i. Each
        // step splits at a fractional pivot, with the turn applied at that point, so the turn hinges there. A
        // negative size walks the other way from the same anchor with the turn inverted.
        private static void BuildChain(int size, Vector3 step, Vector3 turn, float pivotFraction, out Vector3[] offsets,
            out Quaternion[] turns)
        {
            var length = Math.Abs(size);
            var sign = Math.Sign(size);
            offsets = new Vector3[length];
            turns = new Quaternion[length];
            var fold = GridMath.Turn(turn);
            if (sign < 0)
            {
                fold = GridMath.Inverse(fold);
            }
            // With no turn the pivot has no effect and offset i is i times the step. For example,
            // a step of (2, 0, 0) gives 0, 2 and 4.
            var grow = step * (1f - pivotFraction);
            var hinge = step * pivotFraction;
            var offset = Vector3.zero;
            var rotation = Quaternion.identity;
            for (var i = 0; i < length; i++)
            {
                // Cell 0 always sits at the anchor with no turn.
                offsets[i] = offset;
                turns[i] = rotation;
                // The rotation is renormalized at each step so repeated products do not drift over
                // long chains.
                var next = GridMath.Normalized(rotation * fold);
                if (sign > 0)
                {
                    offset += rotation * grow + next * hinge;
                }
                else
                {
                    // This mirrors the forward case: the hinge part uses the current rotation and
                    // the grow part uses the next.
                    offset -= next * grow + rotation * hinge;
                }
                rotation = next;
            }
        }

        // Where and facing which way the cell at an index belongs when the grid is dropped at an anchor with a
        // rotation.
        public void Pose(Vector3 anchor, Quaternion rotation, int index, out Vector3 position,
            out Quaternion cellRotation)
        {
            Cell(index, out Vector3 offset, out Quaternion turn);
            position = anchor + rotation * offset;
            cellRotation = rotation * turn;
        }

        public void Cell(int index, out Vector3 offset, out Quaternion turn)
        {
            Indices(index, out int colIndex, out int rowIndex, out int layerIndex, out int col, out int row, out int layer);
            // Each axis of stagger shifts by two of the indices, using the signed indices, so a
            // reversed chain staggers the other way.
            var lift = new Vector3(_shape.StaggerX * row + _shape.StaggerY * layer,
                _shape.StaggerColumnY * col + _shape.StaggerRowY * row,
                _shape.StaggerZ * col + _shape.StaggerLayerZ * layer);
            var colTurn = _colTurn[colIndex];
            var rowTurn = _rowTurn[rowIndex];
            turn = colTurn * rowTurn * _layerTurn[layerIndex];
            // Layer offsets and the stagger are turned by the row turn and then the column turn,
            // so they follow the cell's hinges.
            offset = _colOffset[colIndex] + colTurn * (_rowOffset[rowIndex] + rowTurn * (_layerOffset[layerIndex] + lift));
        }

        // The cell's offset with its turn given as a yaw summed from the signed indices.
        public void Cell(int index, out Vector3 offset, out float yaw)
        {
            Cell(index, out offset, out Quaternion _);
            Indices(index, out _, out _, out _, out int col, out int row, out int layer);
            // This is a plain sum of yaws that ignores pitch and roll. For example, col 3 with a
            // column yaw of 15 gives 45.
            yaw = col * _shape.ColumnTurn.y + row * _shape.RowTurn.y + layer * _shape.LayerTurn.y;
        }

        // Unpacks an index into its unsigned column, row and layer positions, and the same positions signed by
        // the direction of each count.
        private void Indices(int index, out int colIndex, out int rowIndex, out int layerIndex, out int col, out int row,
            out int layer)
        {
            var width = Math.Abs(Cols);
            var depth = Math.Abs(Rows);
            // Columns vary fastest, then rows, then layers. For example, with 3 columns and 2
            // rows, index 7 is column 1, row 0, layer 1.
            colIndex = index % width;
            rowIndex = (index / width) % depth;
            layerIndex = index / (width * depth);
            // With a negative count the signed index is negative. For example, Cols = -3 and
            // column index 2 give col = -2.
            col = colIndex * Math.Sign(Cols);
            row = rowIndex * Math.Sign(Rows);
            layer = layerIndex * Math.Sign(Layers);
        }
    }
}
