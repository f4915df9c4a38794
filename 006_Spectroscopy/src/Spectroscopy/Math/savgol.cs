using System;
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

using Obrinex.Unix;

namespace Obrinex.Spectroscopy.Math
{
  /// <summary>
  /// Casts Savitzky-Golay filters into their matrix expression
  /// </summary>  
  /// <remarks><para>
  /// Algorithm according to A. Savitzky and M.J.E. Golay,Smoothing and Differentiation of Data by Simplified Least Squares Procedures, Analytical Chemistry 36, (1964) 1627 - 1639, and Abraham Savitzky: “A 85-Year Journey: From the Savitzky-Golay Filter to the Present,” Commemorative Oration at Eastern Analytical Symposium 2011.
  /// </para></remarks>
  public static class SavitzkyGolay
  {
    /* ---------------------------------------------------------------------------------------------
       internal and private
       --------------------------------------------------------------------------------------------- */

    #region internal and private
    private enum MatrixType { FIR, SG };
    
    /// <summary>
    /// One cache serves all callers, keyed by order, window size and matrix type. Every access goes
    /// through lock(cache).
    /// </summary>
    private static Dictionary<string, Matrix> cache = new Dictionary<string, Matrix>();

    /* ---------------------------------------------------------------------------------------------
       SavitzkyGolay.Vandermonde
       --------------------------------------------------------------------------------------------- */

    /// <summary>build a Vandermonde matrix from the x-values in vector v</summary>
    /// <param name="v">vector with x-values</param>
    /// <returns>Vandermonde matrix</returns>
    public static Matrix Vandermonde(Vector v)
    {
      // The matrix is square with powers falling left to right, so row m is v[m]^(N-1) ... v[m]^0.
      // For v = (-1, 0, 1), row 0 is (1, -1, 1). Math.Pow(0, 0) returns 1, so the last column is
      // all ones even where x is 0.
      Matrix rvl = new DenseMatrix(v.Count, v.Count);
      
      // create Vandermonde matrix
      
      for (int m = 0; m < v.Count; m++) {
        for (int n = 0; n < v.Count; n++) {
          rvl[m, n] = System.Math.Pow(v[m], v.Count - n - 1);
        }
      }

      return rvl;
    }

    private static string AssembleKey(int order, int window_size, MatrixType type)
    {
      // A key looks like "2:5:FIR". FIR and SG for the same order and window are stored as
      // separate entries.
      return string.Format("{0}:{1}:{2}", order, window_size, Enum.GetName(typeof(MatrixType), type));
    }
    #endregion

    #region public interface
    /* ---------------------------------------------------------------------------------------------
       SavitzkyGolay.ComputeMatrices
       --------------------------------------------------------------------------------------------- */

    /// <summary>
    /// Create the Savitzky-Golay coefficent matrices B and F
    /// </summary>
    /// <param name="order">order of the polynomial, usually 2 or 3</param>
    /// <param name="window_size">size of the sliding window, must be an odd number</param>
    public static void ComputeMatrices(int order, int window_size)
    {
      // An even window has no centre point. Both checks throw before anything is cached.
      if (window_size % 2 == 0) {
        throw new ArgumentException(Catalog.GetString("Cannot create Savitzky-Golay filter: Window size must be odd."));
      }

      // With order below window_size and distinct x-values, B (window_size × order+1) has full
      // column rank, so R from its QR decomposition can be inverted.
      if (order >= window_size) {
        throw new ArgumentException(Catalog.GetString("Cannot create Savitzky-Golay filter: Window size must be greater than polynomial order."));
      }
      
      Vector v = new DenseVector(window_size);
      // The x positions are centred on zero; window 5 gives -2, -1, 0, 1, 2.
      int i = -(window_size - 1) / 2;

      for (int j = 0; j < window_size; j++) {
        v[j] = i++;
      }

      // A
      Matrix v_matrix = Vandermonde(v);

      // B
      Matrix B = new DenseMatrix(window_size, order + 1);

      for (int m = 0; m < window_size; m++) {
        for (int n = 0; n < (order + 1); n++) {
          // This reverses the column order so that B[m, n] = x_m^n with rising powers, keeping
          // only the first order+1 columns. For window 5, order 2 and x = -2, the row is (1, -2,
          // 4).
          B[m, n] = v_matrix[m, window_size - n - 1];
        }
      }

      // R^{-1} from the thin QR decomposition of B
      Matrix BTB_inverse = (Matrix) B.QR(QRMethod.Thin).R.Inverse();

      // (R^{-1})^T
      Matrix BTB_inverse_T = (Matrix) BTB_inverse.Transpose();

      // (B * R^{-1}) * (R^{-1})^T = B * (B^T * B)^{-1}
      Matrix FIR_intermediate = (Matrix) B.Multiply(BTB_inverse).Multiply(BTB_inverse_T);

      // B^T
      Matrix B_T = (Matrix) B.Transpose();
      
      // (B * (B^T * B)^{-1}) * B^T
      Matrix FIR = (Matrix) FIR_intermediate.Multiply(B_T);

      // assemble
      string _key;
      // Since B = QR gives (B^T B)^-1 = R^-1 R^-T, the products above reach B (B^T B)^-1 without
      // forming B^T B. SG is that window × (order+1) matrix, and FIR is the window × window
      // product with B^T. Both entries are overwritten, so a new computation replaces the earlier
      // matrices under the same key.
      _key = AssembleKey(order, window_size, MatrixType.FIR);
      lock (cache) {
        if (cache.ContainsKey(_key)) {
          cache[_key] = FIR;
        } else {
          cache.Add(_key, FIR);
        }
        
        _key = AssembleKey(order, window_size, MatrixType.SG);
        if (cache.ContainsKey(_key)) {
          cache[_key] = FIR_intermediate;
        } else {
          cache.Add(_key, FIR_intermediate);
        }
      }
    }
    
    /* ---------------------------------------------------------------------------------------------
       SavitzkyGolay.FIR
       --------------------------------------------------------------------------------------------- */

    /// <summary>
    /// Returns the FIR filter coefficient matrix of order "order" with a sliding window size of "window_size"
    /// </summary>
    /// <param name="order">order of the polynomial, usually 2 or 3</param>
    /// <param name="window_size">size of the sliding window, must be an odd number</param>
    /// <returns>FIR filter coefficient matrix</returns>
    public static Matrix FIR(int order, int window_size)
    {
      string _key = AssembleKey(order, window_size, MatrixType.FIR);
      lock (cache) {
        if (!cache.ContainsKey(_key)) {
          // ComputeMatrices takes the same lock again. A C# lock is re-entrant for the thread that
          // holds it, so this does not deadlock. If it throws, nothing is cached and the exception
          // propagates.
          ComputeMatrices(order, window_size);
        }

        return cache[_key];
      }
    }

    /* ---------------------------------------------------------------------------------------------
       SavitzkyGolay.SG
       --------------------------------------------------------------------------------------------- */

    /// <summary>
    /// Returns the SG filter coefficient matrix of order "order" with a sliding window size of "window_size"
    /// </summary>
    /// <param name="order">order of the polynomial, usually 2 or 3</param>
    /// <param name="window_size">size of the sliding window, must be an odd number</param>
    /// <returns>SG filter coefficient matrix</returns>
    public static Matrix SG(int order, int window_size)
    {
      string _key = AssembleKey(order, window_size, MatrixType.SG);
      lock (cache) {
        if (!cache.ContainsKey(_key)) {
          // ComputeMatrices takes the same lock again, which the holding thread is allowed to do.
          // Computing SG also stores FIR for the same order and window.
          ComputeMatrices(order, window_size);
        }

        return cache[_key];
      }
    }
    #endregion
  }
}
