/*
 * Builds a coarse 24 by 40 background grid per frame and provides the operations over it: tile
 * estimation from image pixels, bilinear sampling, projection onto the reference grid through a
 * frame's alignment, polynomial baseline removal, neighbour smoothing and connected-region sizing.
 * Measure must run first, because AlignedBackground reads the SkyMap it fills and returns all-NaN
 * until SkyMap has exactly Count entries.
 */
namespace GalmeRex.Engine;

/// <summary>Low-resolution spatial background model on a 24 by 40 grid of coarse tiles.</summary>
public static class SkyModel
{
    public const int Columns = 24, Rows = 40, Count = Columns * Rows;

    /// <summary>Estimates a sigma-clipped background and local noise on each coarse tile.</summary>
    public static void Measure(Frame f, ImagePlane image, System.Threading.CancellationToken ct)
    {
        // Cells are row-major, index row*Columns+col.
        f.SkyMap = new float[Count]; f.SkyNoise = new float[Count];
        for (int row = 0; row < Rows; row++) for (int col = 0; col < Columns; col++)
        {
            ct.ThrowIfCancellationRequested();
            var values = new List<double>(); var details = new List<double>();
            // Tile bounds use integer division, so with a width of 1000 column 0 covers x 0 to 40;
            // every second pixel is sampled, and x stops one short so x+1 stays inside the tile.
            for (int y = row*image.Height/Rows; y < (row+1)*image.Height/Rows; y += 2)
                for (int x = col*image.Width/Columns; x < (col+1)*image.Width/Columns - 1; x += 2)
                {
                    values.Add(image.Pixels[y*image.Width+x]);
                    // The absolute difference to the right neighbour measures pixel-to-pixel noise
                    // largely independent of smooth background gradients.
                    details.Add(Math.Abs(image.Pixels[y*image.Width+x] - image.Pixels[y*image.Width+x+1]));
                }
            // The 1e-3 floor keeps the clip window open when MAD is zero, so values equal to the
            // median still pass.
            var center = Robust.Median(values); var sigma = Math.Max(1e-3, Robust.Mad(values));
            // Background is the median of values within three MADs of the first median, discarding
            // stars and hot pixels.
            f.SkyMap[row*Columns+col] = (float)Robust.Median(values.Where(v => Math.Abs(v-center) < 3*sigma));
            // The divisor is a fixed constant applied to the median difference; the 1e-3 floor
            // keeps noise positive for flat tiles.
            f.SkyNoise[row*Columns+col] = (float)Math.Max(1e-3, Robust.Median(details) / 0.953872);
        }
    }

    /// <summary>Bilinearly samples a coarse map at normalized image coordinates.</summary>
    public static double Sample(float[] map, double x, double y)
    {
        // Coordinates are shifted by half a cell so cell centres sample exactly; clamping holds
        // the edges flat, e.g. x=0.5 gives fx=11.5.
        double fx = Math.Clamp(x*Columns-.5,0,Columns-1), fy = Math.Clamp(y*Rows-.5,0,Rows-1);
        // Capping x0 at Columns-2 keeps x0+1 inside the grid; at the right edge fx=23 gives x0=22
        // and tx=1.
        int x0 = Math.Min((int)fx, Columns-2), y0 = Math.Min((int)fy, Rows-2); double tx = fx-x0, ty = fy-y0;
        return (map[y0*Columns+x0]*(1-tx)+map[y0*Columns+x0+1]*tx)*(1-ty)+(map[(y0+1)*Columns+x0]*(1-tx)+map[(y0+1)*Columns+x0+1]*tx)*ty;
    }

    /// <summary>Samples the background on the reference grid and removes its robust linear baseline.</summary>
    public static double[] Aligned(Frame f) => Detrend(AlignedBackground(f));

    /// <summary>Samples the calibrated background on the reference grid, leaving cells outside the frame as NaN.</summary>
    public static double[] AlignedBackground(Frame f)
    {
        var values = Enumerable.Repeat(double.NaN, Count).ToArray();
        if (f.Alignment.Length != 4 || f.SkyMap.Length != Count) return values;
        // The y terms are scaled by aspect so the rotation in align[0] and align[1] acts on
        // isotropic coordinates, then divided back.
        var align = f.Alignment; double aspect = (double)f.Height/f.Width;
        for (int i = 0; i < Count; i++)
        {
            // The normalized center of reference cell i.
            double x = (i%Columns+.5)/Columns, y = (i/Columns+.5)/Rows;
            double sourceX = align[0]*x - align[1]*y*aspect + align[2];
            double sourceY = (align[1]*x + align[0]*y*aspect + align[3])/aspect;
            // Cells mapping within 2.5 percent of the frame border stay NaN.
            if (sourceX is > .025 and < .975 && sourceY is > .025 and < .975) values[i] = Sample(f.SkyMap,sourceX,sourceY);
        }
        return values;
    }

    /// <summary>Removes a robust linear baseline from aligned background values and returns the residual.</summary>
    public static double[] Detrend(double[] values) => Detrend(values, false);

    /// <summary>Removes a robust linear or quadratic baseline with iterative three-sigma clipping and returns the residual.</summary>
    public static double[] Detrend(double[] values, bool quadratic)
    {
        // Degree is the number of basis terms: 3 for a plane, 6 for a quadratic surface.
        int degree = quadratic ? 6 : 3; var good = values.Select(double.IsFinite).ToArray(); var residual = (double[])values.Clone();
        // With fewer than 12 finite cells the input is returned unchanged.
        if (good.Count(v => v) < 12) return residual;
        for (int iteration=0; iteration<5; iteration++)
        {
            var sums = new double[degree, degree+1];
            for (int i=0;i<Count;i++) if(good[i])
            {
                var basis = Basis(i,quadratic);
                // Accumulates the normal equations as an augmented matrix whose last column is the
                // right-hand side.
                for (int r=0;r<degree;r++){for(int c=0;c<degree;c++) sums[r,c]+=basis[r]*basis[c]; sums[r,degree]+=basis[r]*values[i];}
            }
            var coefficients = Solve(sums);
            for(int i=0;i<Count;i++)
            {
                // Residuals are computed for every cell, so non-finite inputs stay NaN.
                var basis=Basis(i,quadratic); double v=values[i];for(int k=0;k<degree;k++)v-=coefficients[k]*basis[k];residual[i]=v;
            }
            double center=Robust.Median(residual.Where((_,i)=>good[i]));
            // Sigma is floored at 1, so clipping never tightens below three units.
            double sigma=Math.Max(1,Robust.Mad(residual.Where((_,i)=>good[i])));
            for(int i=0;i<Count;i++)good[i]=double.IsFinite(residual[i]) && Math.Abs(residual[i]-center)<3*sigma;
            // If clipping leaves fewer than 12 cells, the residual from the latest fit is
            // returned.
            if(good.Count(v=>v)<12)break;
        }
        return residual;
    }

    private static double[] Basis(int i,bool quadratic)
    {
        // Coordinates are centred on the grid, so the constant coefficient is the baseline at the
        // grid centre.
        double x=(i%Columns+.5)/Columns-.5,y=(i/Columns+.5)/Rows-.5;
        return quadratic ? new[]{1,x,y,x*x,x*y,y*y} : new[]{1,x,y};
    }

    /// <summary>Averages each finite cell with its finite three-by-three neighbors, requiring at least three of them.</summary>
    public static double[] Smooth(double[] values)
    {
        var output = Enumerable.Repeat(double.NaN,Count).ToArray();
        for(int r=0;r<Rows;r++)for(int c=0;c<Columns;c++) if(double.IsFinite(values[r*Columns+c]))
        {
            double sum=0;int n=0;
            for(int dr=-1;dr<=1;dr++)for(int dc=-1;dc<=1;dc++)
            {
                int rr=r+dr,cc=c+dc;if(rr<0 || rr>=Rows || cc<0 || cc>=Columns || !double.IsFinite(values[rr*Columns+cc]))continue;
                sum+=values[rr*Columns+cc];n++;
            }
            // The count includes the cell itself, so an isolated finite cell needs two finite
            // neighbours.
            if(n>=3)output[r*Columns+c]=sum/n;
        }
        return output;
    }

    internal static double[] Solve(double[,] matrix)
    {
        int n=matrix.GetLength(0);
        for(int col=0;col<n;col++)
        {
            int best=col;for(int r=col+1;r<n;r++)if(Math.Abs(matrix[r,col])>Math.Abs(matrix[best,col]))best=r;
            // A near-zero pivot makes the system singular; the result then has only its first
            // entry set, from the first row's right side over its diagonal floored at 1, and all
            // slopes zero.
            if(Math.Abs(matrix[best,col])<1e-8){double[] constant=new double[n];constant[0]=Robust.Median(new[]{matrix[0,n]/Math.Max(matrix[0,0],1)});return constant;}
            for(int c=col;c<=n;c++)(matrix[col,c],matrix[best,c])=(matrix[best,c],matrix[col,c]);
            double p=matrix[col,col];for(int c=col;c<=n;c++)matrix[col,c]/=p;
            // Gauss-Jordan elimination clears every other row, leaving the solution in the last
            // column.
            for(int r=0;r<n;r++) if(r!=col){double factor=matrix[r,col];for(int c=col;c<=n;c++)matrix[r,c]-=factor*matrix[col,c];}
        }
        return Enumerable.Range(0,n).Select(r=>matrix[r,n]).ToArray();
    }

    /// <summary>Finds the largest four-neighbor connected region in a coarse boolean mask.</summary>
    public static int LargestComponent(bool[] mask)
    {
        var done=new bool[Count];int best=0;var queue=new Queue<int>();
        for(int start=0;start<Count;start++)if(mask[start]&&!done[start])
        {
            int size=0;queue.Enqueue(start);done[start]=true;
            while(queue.TryDequeue(out int i))
            {
                size++;
                // Left and right neighbours become -1 at row edges to stop wrapping; up and down
                // are range-checked below.
                int[] neighbors={i-Columns,i+Columns,i%Columns>0?i-1:-1,i%Columns<Columns-1?i+1:-1};
                foreach(int n in neighbors)if(n>=0 && n<Count && !done[n] && mask[n]){done[n]=true;queue.Enqueue(n);}
            }
            best=Math.Max(best,size);
        }
        return best;
    }
}
