/*
 * Erodes a row-major heightmap of cw by ch cells in place by tracing simulated water droplets
 * across it. Each droplet starts at a random interior point and moves along the bilinearly
 * interpolated downhill gradient for up to 200 steps. It picks up material where it runs downhill
 * with spare capacity and drops it where it is overloaded or climbs. A droplet stops when it nears
 * the grid edge or sinks well below sea level.
 */
using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    public static class Erosion
    {
        public static void Hydraulic(double[] hd, int cw, int ch, DeterministicRng rng, int droplets, double seaLevel)
        {
            for (int n = 0; n < droplets; n++)
            {
                // Start coordinates fall in [1, cw-2) and [1, ch-2), so the 2x2 footprint around
                // the droplet lies inside the grid from the first step.
                double dx = 1 + rng.NextDouble() * (cw - 3), dy = 1 + rng.NextDouble() * (ch - 3), vx = 0, vy = 0, speed = 1, water = 1, sediment = 0;
                for (int life = 0; life < 200; life++)
                {
                    int x0 = (int)dx, y0 = (int)dy;
                    if (x0 < 1 || y0 < 1 || x0 >= cw - 2 || y0 >= ch - 2) break;
                    double u = dx - x0, v = dy - y0;
                    int i0 = y0 * cw + x0;
                    double h00 = hd[i0], h10 = hd[i0 + 1], h01 = hd[i0 + cw], h11 = hd[i0 + cw + 1];
                    // Slopes along x and y, blended across the cell; for example, u = 0 and v = 0
                    // gives gx = h10 - h00.
                    double gx = (h10 - h00) * (1 - v) + (h11 - h01) * v;
                    double gy = (h01 - h00) * (1 - u) + (h11 - h10) * u;
                    double height = h00 * (1 - u) * (1 - v) + h10 * u * (1 - v) + h01 * (1 - u) * v + h11 * u * v;
                    if (height < seaLevel - 1) break; // the ocean absorbs the remainder
                    // The new direction keeps 8% of the old one and takes 92% from straight
                    // downhill.
                    vx = vx * 0.08 - gx * 0.92; vy = vy * 0.08 - gy * 0.92;
                    double len = Math.Sqrt(vx * vx + vy * vy);
                    // On a flat spot the droplet picks a random unit direction, with an angle up
                    // to about two pi.
                    if (len < 1e-9) { double a2 = rng.NextDouble() * 6.283; vx = Math.Cos(a2); vy = Math.Sin(a2); }
                    else { vx /= len; vy /= len; }
                    double nx = dx + vx, ny = dy + vy;
                    int nx0 = (int)nx, ny0 = (int)ny;
                    if (nx0 < 1 || ny0 < 1 || nx0 >= cw - 2 || ny0 >= ch - 2) break;
                    double nu = nx - nx0, nv = ny - ny0;
                    int ni = ny0 * cw + nx0;
                    double next = hd[ni] * (1 - nu) * (1 - nv) + hd[ni + 1] * nu * (1 - nv) + hd[ni + cw] * (1 - nu) * nv + hd[ni + cw + 1] * nu * nv;
                    double dh = next - height;
                    // Steeper drops, faster flow and more water raise how much sediment the
                    // droplet can hold; the floor of 0.01 keeps a little capacity on level ground.
                    double capacity = Math.Max(-dh * speed * water * 10, 0.01);
                    if (sediment > capacity || dh > 0)
                    {
                        // Going uphill fills the rise with as much sediment as is carried;
                        // otherwise 20% of the excess over capacity settles.
                        double drop = dh > 0 ? Math.Min(dh, sediment) : (sediment - capacity) * 0.2;
                        sediment -= drop;
                        // deposit bilinearly onto the four cells of the current footprint
                        hd[i0] += drop * (1 - u) * (1 - v); hd[i0 + 1] += drop * u * (1 - v); hd[i0 + cw] += drop * (1 - u) * v; hd[i0 + cw + 1] += drop * u * v;
                    }
                    else
                    {
                        // Erosion is capped by the height drop, so a step cannot dig below the
                        // point it flows to.
                        double take = Math.Min((capacity - sediment) * 0.9, -dh);
                        double wsum = 0;
                        // The cone weight is 2 minus the distance: 2 at the centre, 1 for direct
                        // neighbours, about 0.59 for diagonals, 0 at distance 2 or more.
                        for (int oy = -2; oy <= 2; oy++) { for (int ox = -2; ox <= 2; ox++) wsum += Math.Max(0, 2 - Math.Sqrt(ox * ox + oy * oy)); }
                        for (int oy = -2; oy <= 2; oy++)
                            for (int ox = -2; ox <= 2; ox++)
                            {
                                int px = x0 + ox, py = y0 + oy;
                                // Cells off the grid are skipped, so near edges less than take is
                                // removed while sediment still gains the full amount.
                                if (px < 0 || py < 0 || px >= cw || py >= ch) continue;
                                double wgt = Math.Max(0, 2 - Math.Sqrt(ox * ox + oy * oy)) / wsum;
                                hd[py * cw + px] -= take * wgt;
                            }
                        sediment += take;
                    }
                    // Descending (dh < 0) raises speed, and climbing lowers it, clamped so speed
                    // never becomes NaN.
                    speed = Math.Sqrt(Math.Max(0, speed * speed - dh * 4));
                    water *= 0.996;
                    dx = nx; dy = ny;
                }
            }
        }
    }
}
