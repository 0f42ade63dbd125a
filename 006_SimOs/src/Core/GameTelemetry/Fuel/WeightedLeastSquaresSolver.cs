namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Weighted least squares via the normal equations X*W*X*b = X*W*y, solved with a
/// Cholesky factorization.
///
/// Conditioning caveat, for the caller: the normal equations square the design's condition
/// number. Never feed raw lap IDs or other large integers; center linear trends first.
/// </summary>
internal static class WeightedLeastSquaresSolver
{
    // Below this the system is singular to working precision.
    private const double MinDiagonal = 1e-12;

    /// <summary>
    /// Solves for b minimizing Σ w[i] * (y[i] - Σ_j x[i,j]*b[j])². Returns null when fewer
    /// observations than predictors, or when X is rank-deficient.
    /// </summary>
    public static double[]? Solve(double[,] x, double[] y, double[] w)
    {
        // Rows are observations and columns predictors; w must be at least as long as y.
        int n = y.Length;
        int p = x.GetLength(1);

        if (n < p)
        {
            return null;
        }

        // Accumulate X'WX (upper triangle only) and X'Wy in one pass over the observations.
        var xtwx = new double[p, p];
        var xtwy = new double[p];

        for (int i = 0; i < n; i++)
        {
            var wi = w[i];
            // Non-positive weights drop the row; such rows still count towards n in the n < p
            // check.
            if (wi <= 0)
            {
                continue;
            }

            var wiy = wi * y[i];
            for (int a = 0; a < p; a++)
            {
                var xia = x[i, a];
                xtwy[a] += xia * wiy;
                for (int b = a; b < p; b++)
                {
                    xtwx[a, b] += wi * xia * x[i, b];
                }
            }
        }

        // Mirror the upper triangle (Cholesky reads only the lower).
        for (int a = 0; a < p; a++)
        {
            for (int b = a + 1; b < p; b++)
            {
                xtwx[b, a] = xtwx[a, b];
            }
        }

        var l = TryCholesky(xtwx, p);
        if (l is null)
        {
            return null;
        }

        // Forward solve L*z = xtwy, then back solve L'*b = z.
        var z = new double[p];
        for (int a = 0; a < p; a++)
        {
            double sum = xtwy[a];
            for (int k = 0; k < a; k++)
            {
                sum -= l[a, k] * z[k];
            }

            z[a] = sum / l[a, a];
        }

        var beta = new double[p];
        for (int a = p - 1; a >= 0; a--)
        {
            double sum = z[a];
            for (int k = a + 1; k < p; k++)
            {
                sum -= l[k, a] * beta[k];
            }

            beta[a] = sum / l[a, a];
        }

        return beta;
    }

    /// <summary>Σ w — the sum of the weights.</summary>
    public static double EffectiveSampleCount(double[] w)
    {
        double sum = 0;
        // Counts weights as given, including zero or negative ones that Solve skips.
        foreach (var value in w)
        {
            sum += value;
        }

        return sum;
    }

    /// <summary>
    /// Cholesky factorization A = L*L' returning L, or null if A is not (numerically) positive
    /// definite. Only the lower triangle of A is read.
    /// </summary>
    private static double[,]? TryCholesky(double[,] a, int p)
    {
        var l = new double[p, p];

        for (int i = 0; i < p; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                double sum = a[i, j];
                for (int k = 0; k < j; k++)
                {
                    sum -= l[i, k] * l[j, k];
                }

                if (i == j)
                {
                    // Catches both singular and indefinite systems: a pivot below 1e-12 fails the
                    // factorization, and Solve returns null.
                    if (sum < MinDiagonal)
                    {
                        return null;
                    }

                    l[i, j] = Math.Sqrt(sum);
                }
                else
                {
                    l[i, j] = sum / l[j, j];
                }
            }
        }

        return l;
    }
}
