/*
 * Smooths 3D voxel images in place with separable Gaussian filtering, for both 16-bit
 * ImageRWslices16 and float ImageRWfloat volumes. Each smoothInPlace method first stores the
 * chosen boundary mode on the image. It then builds one 1D kernel per axis with the static Kernel
 * methods, sized by that axis's voxel size. Next it runs 1D passes: X and Y on each slice, then a
 * Z pass over the whole volume where one is requested. Each convolve method reads boundaryMode
 * from its source image to decide how taps past the edge are filled, and buffers a whole line
 * before writing it back, so source and target may be the same image. The 16-bit passes round and
 * clamp at zero after every pass, so rounding also happens between axes.
 */
using System;
using Geometry;

namespace ImageClasses.Filters 
{
	public class GaussFilter
	{ 
		/// <summary>
		/// Half-width of every kernel in units of sigma, read afresh on each smoothing call. With
		/// the default 2.0, sigma 1.5 and voxel size 0.5, the half-width is round(2.0*1.5/0.5) = 6
		/// taps, 13 taps in all.
		/// </summary>
		public double GaussSupport = 2.0;

		/// <summary>
		/// No setup is needed: per-call state lives in locals and in the image's boundaryMode.
		/// </summary>
		public GaussFilter()
		{
		}

		// smoothInPlaceX() filter applied to all slices, so applying filter in-place
		public virtual void smoothInPlaceX(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
		{
			Console.WriteLine("smoothInPlaceX {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			// The mode is stored on the image rather than passed along, because convolveSliceX
			// reads it from its source image. It stays set on the image after this call returns.
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			// Derivative 0 yields a kernel rescaled to sum 1, so a flat region keeps its value.
			float[] kernel = GaussFilter.KernelX(image, sigma, GaussSupport, derivative);

			// An X pass touches only one slice at a time, so slice order does not change the
			// result.
			for (int z = 0; z < image.NrOfVoxelsZ; z++)
				convolveSliceX(z, image, image, kernel);

			Console.WriteLine("smoothInPlaceX ... done ");
		}

		/// <summary>
		/// Same steps as the 16-bit overload, but values stay float, with no rounding or clamping
		/// on write-back.
		/// </summary>
		public virtual void smoothInPlaceX(ImageRWfloat image, double sigma, BoundaryType boundaryMode)
		{
			Console.WriteLine("smoothInPlaceX {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernel = GaussFilter.KernelX(image, sigma, GaussSupport, derivative);

			for (int z = 0; z < image.NrOfVoxelsZ; z++)
				convolveSliceX(z, image, image, kernel);

			Console.WriteLine("smoothInPlaceX ... done ");
		}

		/// <summary>
		/// Runs X then Y on each slice before moving to the next. A 2D Gaussian is the product of
		/// two 1D Gaussians, so the two passes give the 2D blur within each slice and leave z
		/// untouched.
		/// </summary>
		public virtual void smoothInPlaceXY(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
		{
			Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernelX = GaussFilter.KernelX(image, sigma, GaussSupport, derivative);
			// KernelY is sized by VoxelSizeY, so on anisotropic voxels the X and Y kernels can
			// differ in length for the same sigma.
			float[] kernelY = GaussFilter.KernelY(image, sigma, GaussSupport, derivative);

			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				convolveSliceX(z, image, image, kernelX);
				// The Y pass reads the slice already smoothed in X, and in a 16-bit image that
				// intermediate has already been rounded to whole numbers.
				convolveSliceY(z, image, image, kernelY);
			}

			Console.WriteLine("smoothInPlaceXY ... done ");
		}

		/// <summary>
		/// Float counterpart of the 16-bit XY smoothing, with no rounding between the X and Y
		/// passes.
		/// </summary>
		public virtual void smoothInPlaceXY(ImageRWfloat image, double sigma, BoundaryType boundaryMode)
		{
			Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernelX = GaussFilter.KernelX(image, sigma, GaussSupport, derivative);
			float[] kernelY = GaussFilter.KernelY(image, sigma, GaussSupport, derivative);

			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				convolveSliceX(z, image, image, kernelX);
				convolveSliceY(z, image, image, kernelY);
			}
			Console.WriteLine("smoothInPlaceXY ... done ");
		}

		/// <summary>
		/// Takes a separate sigma per axis. Only sigma.x and sigma.y are read, since this method
		/// makes no Z pass.
		/// </summary>
		public virtual void smoothInPlaceXY(ImageRWfloat image, DoublePoint3D sigma, BoundaryType boundaryMode)
		{
			Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernelX = GaussFilter.KernelX(image, sigma.x, GaussSupport, derivative);
			float[] kernelY = GaussFilter.KernelY(image, sigma.y, GaussSupport, derivative);

			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				convolveSliceX(z, image, image, kernelX);
				convolveSliceY(z, image, image, kernelY);
			}
			Console.WriteLine("smoothInPlaceXY ... done ");
		}
		
		public virtual void smoothInPlaceYZ(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
		{
			// Wall-clock start time, used only for the elapsed-time log line.
			DateTime start = DateTime.Now;
			Console.WriteLine("smoothInPlaceYZ {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernelY = GaussFilter.KernelY(image, sigma, GaussSupport, derivative);
			float[] kernelZ = GaussFilter.KernelZ(image, sigma, GaussSupport, derivative);

			// Every slice gets its Y pass before convolveZ runs, because the Z pass reads all
			// slices along each line and must see the Y-smoothed data.
			for (int z = 0; z < image.NrOfVoxelsZ; z++)
				convolveSliceY(z, image, image, kernelY);

			// Source and target are the same image, which works because convolveZ buffers each
			// z-line before writing it.
			convolveZ(image, image, kernelZ);
			TimeSpan lapsedTime = DateTime.Now - start;
			Console.WriteLine("smoothInPlaceYZ done lapsedTime " + lapsedTime);
		}

		/// <summary>
		/// Full 3D separable blur with one sigma for all axes. Each kernel is scaled by its own
		/// voxel size, so the blur has the same physical width in every direction.
		/// </summary>
		public virtual void smoothInPlaceXYZ(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
		{
			DateTime start = DateTime.Now;
			Console.WriteLine("smoothInPlaceXYZ {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
			image.boundaryMode = boundaryMode;

			int derivative = 0;
			float[] kernelX = GaussFilter.KernelX(image, sigma, GaussSupport, derivative);
			float[] kernelY = GaussFilter.KernelY(image, sigma, GaussSupport, derivative);
			float[] kernelZ = GaussFilter.KernelZ(image, sigma, GaussSupport, derivative);

			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				convolveSliceX(z, image, image, kernelX);
				convolveSliceY(z, image, image, kernelY);
			}

			// The Z pass comes last, after X and Y have run on every slice.
			convolveZ(image, image, kernelZ);
			TimeSpan lapsedTime = DateTime.Now - start;
			Console.WriteLine("smoothInPlaceXYZ done lapsedTime " + lapsedTime);
		}


		/// <summary>
		/// Convolves every row of slice z along x with kernel, reading from image and writing to
		/// smoothIm. Each row is summed into orgY first and written afterwards, so image and
		/// smoothIm may be the same object without later taps seeing values already smoothed. A
		/// boundaryMode other than the four handled leaves smoothIm unchanged.
		/// </summary>
		public virtual void convolveSliceX(int z, ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
		{
			int kernelLen = kernel.Length;
			// Kernels from the Kernel methods have odd length 2m+1, so offset equals m and the
			// window spans x-m to x+m. Taps are applied in index order, kernel[0] on the lowest
			// coordinate, with no flip.
			int offset = (kernelLen - 1) / 2;
			// One row buffer is reused for every y; each entry is overwritten before it is read.
			float[] orgY = new float[image.NrOfVoxelsX];

			if (image.boundaryMode == BoundaryType.reflected)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						float res = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							// Mirrors about the edge voxel without repeating it. With NrOfVoxelsX
							// = 10, xd = -2 reads x 2, xd = 10 reads 8 and xd = 11 reads 7.
							if (xa < 0) xa = -xa;
							else if (xa >= image.NrOfVoxelsX) xa = (image.NrOfVoxelsX - 2) - (xa - image.NrOfVoxelsX);
							// A window wider than the row can still land outside after one
							// reflection; such taps add nothing.
							if (xa >= 0 && xa < image.NrOfVoxelsX)
								res += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
						orgY[x] = res;
					}
					// Negative sums are clamped to 0 and the rest rounded to the nearest integer
					// before the cast to ushort.
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgY[x]));
				}
			}
			else if (image.boundaryMode == BoundaryType.zero)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							// Taps outside the row count as zero, so near the edge only part of
							// the kernel weight is summed and values there are pulled toward zero.
							if (xd >= 0 && xd < image.NrOfVoxelsX)
								orgY[x] += image[z, y, xd] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgY[x]));
				}
			}
			else if (image.boundaryMode == BoundaryType.continued)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							// Repeats the edge voxel outward. With NrOfVoxelsX = 10, xd = -3 reads
							// x 0 and xd = 12 reads x 9.
							if (xa < 0) xa = 0;
							else if (xa >= image.NrOfVoxelsX) xa = (image.NrOfVoxelsX - 1);
							orgY[x] += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgY[x]));
				}
			}
			else if (image.boundaryMode == BoundaryType.periodic)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							// Wraps by whole row lengths, looping so that any window width works.
							// With NrOfVoxelsX = 10, xd = -3 reads 7 and xd = 12 reads 2.
							while (xa < 0)
								xa = xa + image.NrOfVoxelsX;
							while (xa >= image.NrOfVoxelsX)
								xa = xa - image.NrOfVoxelsX;
							orgY[x] += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgY[x]));
				}
			}
		}

		/// <summary>
		/// Same row-wise scheme and boundary rules as the 16-bit overload. Sums are stored as float
		/// without rounding or clamping, so negative values from derivative kernels are kept.
		/// </summary>
		public virtual void convolveSliceX(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
		{
			int kernelLen = kernel.Length;
			int offset = (kernelLen - 1) / 2;
			float[] orgY = new float[image.NrOfVoxelsX];

			if (image.boundaryMode == BoundaryType.reflected)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						float res = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							if (xa < 0) xa = -xa;
							else if (xa >= image.NrOfVoxelsX) xa = (image.NrOfVoxelsX - 2) - (xa - image.NrOfVoxelsX);
							if (xa >= 0 && xa < image.NrOfVoxelsX)
								res += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
						orgY[x] = res;
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = orgY[x];
				}
			}
			else if (image.boundaryMode == BoundaryType.zero)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							if (xd >= 0 && xd < image.NrOfVoxelsX)
								orgY[x] += image[z, y, xd] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = orgY[x];
				}
			}
			else if (image.boundaryMode == BoundaryType.continued)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							if (xa < 0) xa = 0;
							else if (xa >= image.NrOfVoxelsX) xa = (image.NrOfVoxelsX - 1);
							orgY[x] += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = orgY[x];
				}
			}
			else if (image.boundaryMode == BoundaryType.periodic)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						orgY[x] = 0;
						int xd = x - offset;
						int k = 0;
						while (xd <= x + offset)
						{
							int xa = xd;
							while (xa < 0)
								xa = xa + image.NrOfVoxelsX;
							while (xa >= image.NrOfVoxelsX)
								xa = xa - image.NrOfVoxelsX;
							orgY[x] += image[z, y, xa] * kernel[k];
							xd++;
							k++;
						}
					}
					for (int x = 0; x < image.NrOfVoxelsX; x++)
						smoothIm[z, y, x] = orgY[x];
				}
			}
		}

		// **********************************************************

		public virtual void convolveSliceY(int z, ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
		{
			// Convolves each column of slice z along y: the outer loop walks x, and orgX buffers
			// one column of NrOfVoxelsY values. Boundary handling follows the x version, with
			// NrOfVoxelsY as the length.
			int kernelLen = kernel.Length;
			int offset = (kernelLen - 1) / 2;
			float[] orgX = new float[image.NrOfVoxelsY];

			if (image.boundaryMode == BoundaryType.reflected)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						float res = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							// Reflection without repeating the edge voxel. With NrOfVoxelsY = 8,
							// yd = -1 reads y 1 and yd = 8 reads y 6.
							if (ya < 0) ya = -ya;
							else if (ya >= image.NrOfVoxelsY) ya = (image.NrOfVoxelsY - 2) - (ya - image.NrOfVoxelsY);
							if (ya >= 0 && ya < image.NrOfVoxelsY)
								res += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
						orgX[y] = res;
					}
					// The column is written only after all of it has been summed, because smoothIm
					// may be image itself.
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgX[y]));
				}
			}
			else if (image.boundaryMode == BoundaryType.zero)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							if (yd >= 0 && yd < image.NrOfVoxelsY)
								orgX[y] += image[z, yd, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgX[y]));
				}
			}
			else if (image.boundaryMode == BoundaryType.continued)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							// Clamps to the first or last row, so the edge value is repeated
							// outward.
							if (ya < 0) ya = 0;
							else if (ya >= image.NrOfVoxelsY) ya = (image.NrOfVoxelsY - 1);
							orgX[y] += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgX[y]));
				}
			}
			else if (image.boundaryMode == BoundaryType.periodic)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							// Wraps by whole column heights: with NrOfVoxelsY = 8, yd = -2 reads y
							// 6.
							while (ya < 0)
								ya = ya + image.NrOfVoxelsY;
							while (ya >= image.NrOfVoxelsY)
								ya = ya - image.NrOfVoxelsY;
							orgX[y] += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgX[y]));
				}
			}
		}

		/// <summary>
		/// Float counterpart of the 16-bit y pass; values are stored unrounded.
		/// </summary>
		public virtual void convolveSliceY(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
		{
			int kernelLen = kernel.Length;
			int offset = (kernelLen - 1) / 2;
			float[] orgX = new float[image.NrOfVoxelsY];

			if (image.boundaryMode == BoundaryType.reflected)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						float res = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							if (ya < 0) ya = -ya;
							else if (ya >= image.NrOfVoxelsY) ya = (image.NrOfVoxelsY - 2) - (ya - image.NrOfVoxelsY);
							if (ya >= 0 && ya < image.NrOfVoxelsY)
								res += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
						orgX[y] = res;
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = orgX[y];
				}
			}
			else if (image.boundaryMode == BoundaryType.zero)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							if (yd >= 0 && yd < image.NrOfVoxelsY)
								orgX[y] += image[z, yd, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = orgX[y];
				}
			}
			else if (image.boundaryMode == BoundaryType.continued)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							if (ya < 0) ya = 0;
							else if (ya >= image.NrOfVoxelsY) ya = (image.NrOfVoxelsY - 1);
							orgX[y] += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = orgX[y];
				}
			}
			else if (image.boundaryMode == BoundaryType.periodic)
			{
				for (int x = 0; x < image.NrOfVoxelsX; x++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						orgX[y] = 0;
						int yd = y - offset;
						int k = 0;
						while (yd <= y + offset)
						{
							int ya = yd;
							while (ya < 0)
								ya = ya + image.NrOfVoxelsY;
							while (ya >= image.NrOfVoxelsY)
								ya = ya - image.NrOfVoxelsY;
							orgX[y] += image[z, ya, x] * kernel[k];
							yd++;
							k++;
						}
					}
					for (int y = 0; y < image.NrOfVoxelsY; y++)
						smoothIm[z, y, x] = orgX[y];
				}
			}
		}

		// **********************************************************
		public virtual void convolveZ(ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
		{
			// Convolves every (y, x) line along z across the whole volume, so unlike the slice
			// methods it touches all slices at once. orgZ holds one z-line, and that line is
			// written back only after all its taps are summed, which allows smoothIm to be image.
			int kernelLen = kernel.Length;
			int offset = (kernelLen - 1) / 2;

			Console.WriteLine("convolveZ ...");
			DateTime start = DateTime.Now;

			float[] orgZ = new float[image.NrOfVoxelsZ];

			if (image.boundaryMode == BoundaryType.reflected)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
						{
							float res = 0;
							int zd = z - offset;
							int k = 0;
							while (zd <= z + offset)
							{
								int za = zd;
								// Same mirroring as the x pass. With NrOfVoxelsZ = 5, zd = -2
								// reads z 2 and zd = 6 also reads z 2.
								if (za < 0) za = -za;
								else if (za >= image.NrOfVoxelsZ) za = (image.NrOfVoxelsZ - 2) - (za - image.NrOfVoxelsZ);
								if (za >= 0 && za < image.NrOfVoxelsZ)
									res += image[za, y, x] * kernel[k];
								zd++;
								k++;
							}
							orgZ[z] = res;
						}
						// Negative sums clamp to 0 and the rest round before the cast to ushort,
						// as in the slice passes.
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
							smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgZ[z]));
					}
				}
			}
			else if (image.boundaryMode == BoundaryType.zero)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
						{
							orgZ[z] = 0;
							int zd = z - offset;
							int k = 0;
							while (zd <= z + offset)
							{
								if (zd >= 0 && zd < image.NrOfVoxelsZ)
									orgZ[z] += image[zd, y, x] * kernel[k];
								zd++;
								k++;
							}
						}
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
							smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgZ[z]));
					}
				}
			}
			else if (image.boundaryMode == BoundaryType.continued)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
						{
							orgZ[z] = 0;
							int zd = z - offset;
							int k = 0;
							while (zd <= z + offset)
							{
								int za = zd;
								// Clamps to the first or last slice, repeating the edge slice
								// outward.
								if (za < 0) za = 0;
								else if (za >= image.NrOfVoxelsZ) za = (image.NrOfVoxelsZ - 1);
								orgZ[z] += image[za, y, x] * kernel[k];
								zd++;
								k++;
							}
						}
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
							smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgZ[z]));
					}
				}
			}
			else if (image.boundaryMode == BoundaryType.periodic)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					for (int x = 0; x < image.NrOfVoxelsX; x++)
					{
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
						{
							orgZ[z] = 0;
							int zd = z - offset;
							int k = 0;
							while (zd <= z + offset)
							{
								int za = zd;
								// Wraps by whole volume depths: with NrOfVoxelsZ = 5, zd = -1
								// reads z 4.
								while (za < 0)
									za = za + image.NrOfVoxelsZ;
								while (za >= image.NrOfVoxelsZ)
									za = za - image.NrOfVoxelsZ;
								orgZ[z] += image[za, y, x] * kernel[k];
								zd++;
								k++;
							}
						}
						for (int z = 0; z < image.NrOfVoxelsZ; z++)
							smoothIm[z, y, x] = (ushort)Math.Max(0.0, Math.Round(orgZ[z]));
					}
				}
			}
			TimeSpan lapsedTime = DateTime.Now - start;
			Console.WriteLine("convolveZ done lapsedTime " + lapsedTime);
		}

		/// <summary>
		///  Gaussian kernel used for filtering in x direction
		/// </summary>
		/// <param name="image"></param>
		/// <param name="sigma"></param>
		/// <returns></returns>
		public static float[] KernelX(ImageRWslices16 image, double sigma, double support, int derivative)
		{
			// Samples the Gaussian, or its first or second derivative, at voxel centres along x. m
			// is the half-width in voxels, so sigma is in the same physical units as VoxelSizeX.
			// For example, support 2.0, sigma 1.0 and VoxelSizeX 0.5 give m = 4, nine taps at xm =
			// -2.0 to 2.0. A small sigma can give m = 0: a single tap that becomes 1 after
			// rescaling and leaves the image unchanged.
			int m = (int)Math.Round(support * sigma / image.VoxelSizeX);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelX n(3sigma) " + nrV);
			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeX;
				// A derivative other than 0, 1 or 2 matches no case, and the kernel stays all
				// zeros.
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				// (xm - sigma)(xm + sigma) equals xm² - sigma², so these taps are negative within
				// one sigma of the centre and positive beyond it.
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			// Only the plain Gaussian is rescaled to sum 1, which restores the weight lost by
			// cutting off its tails. The first-derivative kernel is antisymmetric, so its taps sum
			// to about zero, and dividing by that sum would blow up the values.
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}

		/// <summary>
		/// Identical to the 16-bit overload except for the image type it reads VoxelSizeX from.
		/// </summary>
		public static float[] KernelX(ImageRWfloat image, double sigma, double support, int derivative)
		{
			int m = (int)Math.Round(support * sigma / image.VoxelSizeX);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelX n(3sigma) " + nrV);
			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeX;
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}

		// used for filtering in y direction
		// **********************************************************
		public static float[] KernelY(ImageRWslices16 image, double sigma, double support, int derivative)
		{
			// Same construction as KernelX, but spaced and sized by VoxelSizeY. For example, sigma
			// 1.0, VoxelSizeY 1.0 and support 2.0 give m = 2 and five taps.
			int m = (int)Math.Round(support * sigma / image.VoxelSizeY);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelY n(3sigma) " + nrV);

			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeY;
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			// Only the smoothing kernel is rescaled; derivative kernels keep their analytic scale.
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}

		// used for filtering in y direction
		// **********************************************************
		public static float[] KernelY(ImageRWfloat image, double sigma, double support, int derivative)
		{
			// Float-image twin of the KernelY above, sized by that image's VoxelSizeY.
			int m = (int)Math.Round(support * sigma / image.VoxelSizeY);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelY n(3sigma) " + nrV);

			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeY;
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}

		/// <summary>
		/// used for filtering in Z direction
		/// </summary>
		/// <param name="image"></param>
		/// <param name="sigma"></param>
		/// <returns></returns>
		public static float[] KernelZ(ImageRWslices16 image, double sigma, double support, int derivative)
		{
			// Sized by VoxelSizeZ, so when slices are spaced further apart than in-plane voxels,
			// the z kernel has fewer taps for the same sigma. For example, VoxelSizeZ 2.0, sigma
			// 1.0 and support 2.0 give m = 1 and three taps at xm = -2.0, 0 and 2.0.
			int m = (int)Math.Round(support * sigma / image.VoxelSizeZ);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelZ n(3sigma) " + nrV);

			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeZ;
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			// Rescaling to sum 1 means a constant-valued stack of slices is left unchanged by the
			// Z pass, except where zero-mode boundaries drop taps.
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}

		/// <summary>
		/// used for filtering in Z direction
		/// </summary>
		/// <param name="image"></param>
		/// <param name="sigma"></param>
		/// <returns></returns>
		public static float[] KernelZ(ImageRWfloat image, double sigma, double support, int derivative)
		{
			// Float-image twin of the KernelZ above, sized by that image's VoxelSizeZ.
			int m = (int)Math.Round(support * sigma / image.VoxelSizeZ);
			int nrV = 2 * m + 1;
			float[] kernel = new float[nrV];
			Console.WriteLine("kernelZ n(3sigma) " + nrV);

			for (int i = 0; i < nrV; i++)
			{
				double xm = (i - m) * image.VoxelSizeZ;
				switch (derivative)
				{
				case 0:
					kernel[i] = (float)(Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma));
					break;
				case 1:
					kernel[i] = (float)(xm * Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma));
					break;
				case 2:
					kernel[i] = (float)(((xm - sigma) * (xm + sigma))
						* Math.Exp(-xm * xm / (2.0 * sigma * sigma))
						/ (Math.Sqrt(2.0 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
					break;
				}
			}
			if (derivative == 0)
			{
				float sum = 0;
				for (int i = 0; i < nrV; i++)
					sum += kernel[i];
				for (int i = 0; i < nrV; i++)
					kernel[i] /= sum;
			}
			return kernel;
		}
	}
}
