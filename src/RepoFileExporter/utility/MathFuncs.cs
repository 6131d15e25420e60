using System.Collections.Generic;

namespace RepoFileExporter.utility
{
    /// <summary>
    /// 
    /// Maths helper for 4x4 transformations, each a list of 16 doubles in row-major order
    /// 
    /// </summary>
    class MathFuncs
    {
        // From the user's Z-up coordinates to the Repo world's Y-up ones: (x, y, z) -> (x, z, -y)
        internal static readonly List<double> userToRepoTransform = new List<double>() { 1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1 };

        // Returns the transformation that applies a, then b: the product b x a
        internal static List<double> MatMult(List<double> a, List<double> b)
        {
            // Filled row by row, so the 16 results keep the row-major layout. Both inputs need at
            // least 16 entries.
            List<double> result = new List<double>();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        // Row of b times column of a, so a acts first on a column vector. With a
                        // translating by (5,6,7), userToRepoTransform as b gives last column
                        // (5,7,-6).
                        sum += b[row * 4 + k] * a[k * 4 + col];
                    }
                    result.Add(sum);
                }
            }
            return result;
        }
    }
}
