/*
 * Checks grid placement at its plainest: a click builds one floor per cell and charges its cost,
 * and Ctrl+Z removes that grid and refunds it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmartBuild.Tests
{
    public class PlacementTests : GameTest
    {
        [Fact]
        public void J11_PlaceGrid_BuildsEveryCellAndTakesTheCost()
        {
            Run(Grid(3, 2));
            var said = Run("click", "frames 2");
            Assert.Contains("> Placed 6 pieces", said);
            var at = Game.Built().Select(p => p.transform.position).ToList();
            Assert.Equal(6, at.Count);
            Assert.Contains(new Vector3(4f, 0f, 8f), at);
            // Six floors at 1 Wood each: 100 − 6 = 94.
            Assert.Equal(94, Game.Count("$item_wood"));
        }

        [Fact]
        public void J12_Undo_RemovesTheLastGridAndGivesBackItsCost()
        {
            Run(Grid(3, 1));
            Run("click", "frames 2");
            // Ctrl+Z removes the whole last grid and returns its 3 Wood.
            var said = Run("hold LeftControl", "tap Z", "release LeftControl");
            Assert.Contains("> Undid 3 pieces", said);
            Assert.Empty(Game.Built());
            Assert.Equal(100, Game.Count("$item_wood"));
        }
    }
}
