using System;
using System.Collections.Generic;

namespace calderex
{
    public class Bloque
    {
        /// <summary>
        /// Number of videos handed out by each call to play().
        /// </summary>
        private int numVid;//Numero de videos por bloque
        /// <summary>
        /// Index of the next video to hand out; kept in range 0..videos.Count-1 by play().
        /// </summary>
        private int pos;//Numero de posicion en la que se va
        private bool rndVid;//True si el bloque se reproduce en orden aleatorio

        protected List<Video> videos = new List<Video>();

        public Bloque(int playVid, bool isRandomOrder)
        {
            numVid = playVid;
            rndVid = isRandomOrder; //En caso de ser aleatorio
            pos = 0;
        }

        /// <summary>
        /// Returns false instead of throwing, and logs the exception message with its code.
        /// </summary>
        public bool addVideo(Video v)
        {
            try
            {
                videos.Add(v);
            }
            catch (Exception ex)
            {
                GalnonorLog.write("#2165" + ex.Message);
                return false;
            }
            return true;
        }

        public static List<Video> ran(List<Video> v)
        {
            List<Video> aux = new List<Video>(v.Capacity);
            Random generator = new Random(DateTime.Now.Millisecond);
            int pos = generator.Next(v.Capacity);
            return aux;
        }

        /// <summary>
        /// Returns numVid videos starting at pos, wrapping to the start, so turns continue where
        /// the last one stopped. With 3 videos, numVid 2 and pos 2, the result is videos 2 and 0,
        /// and pos ends at 1. With no videos this throws on the first index.
        /// </summary>
        public List<Video> play()
        {
            List<Video> playlist = new List<Video>();
            for (int i = 0; i < numVid; i++)
            {
                playlist.Add(videos[pos]);
                pos++;

                //Si se va mas alla del tamaño de videos, empezamos de nuevo
                pos %= videos.Count;
            }

            return playlist;
        }
    }
}
