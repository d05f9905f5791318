/*
 * Holds one ladder's endpoints, width, length and facing, plus optional links to the nav areas at
 * its top and bottom.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator
{
    public sealed class NavLadder
    {
        public uint Id;
        public float Width;
        public Vector3 Top, Bottom;
        public float Length;
        public NavDir Dir;
        public NavArea? TopForwardArea, TopLeftArea, TopRightArea, TopBehindArea, BottomArea;

        /// <summary>
        /// Yields only the non-null top links, in the order forward, left, right, behind.
        /// </summary>
        public IEnumerable<NavArea> TopAreas()
        {
            if (TopForwardArea != null) yield return TopForwardArea;
            if (TopLeftArea != null) yield return TopLeftArea;
            if (TopRightArea != null) yield return TopRightArea;
            if (TopBehindArea != null) yield return TopBehindArea;
        }
    }
}
