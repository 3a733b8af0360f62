using System;
using System.Collections.Generic;
using System.Text;

namespace Netcached.Hash
{
    /// <summary>
    /// Implements the Ketama hashing algorithm
    /// </summary>
    internal class KetamaHashing : IConsistentHashing
    {
        /// <summary>
        /// Maps each ring point back to its server. Addresses must be distinct, because a repeated
        /// address repeats every hash and Dictionary.Add throws.
        /// </summary>
        private Dictionary<uint, string> serverMap;
        /// <summary>
        /// Sorted ring of server points, 200 per server. For example, 3 servers give 600 points.
        /// </summary>
        private uint[] keyContinuum;
        private int numberOfHashesPerServer = 200;

        public KetamaHashing(string[] serverAddresses)
        {
            Setup(serverAddresses);
        }

        private void Setup(string[] serverAddresses)
        {
            this.serverMap = new Dictionary<uint, string>();

            // Initialize the continuum array
            this.keyContinuum = new uint[this.numberOfHashesPerServer * serverAddresses.Length];

            // Initialize the continuum array, with hashed uint keys for the server addresses
            for (int i = 0; i < serverAddresses.Length; i++)
            {
                // Each point hashes the address with the index appended as ASCII text, e.g. "host"
                // and 7 hash "host7".
                string serverAddress = serverAddresses[i];

                // For each server, compute 200 (numberOfHashesPerServer) hashes and store in the continuum 
                for (int j = 0; j < this.numberOfHashesPerServer; j++)
                {
                    // Hash the 'serverAddress' + 'j' using FNV1a 32bit hash algorithm
                    uint serverAddressHash = HashAlgorithm.HashFNV1a32bits(Encoding.ASCII.GetBytes(serverAddress + j));

                    // Map the hashed uint key to the server address
                    this.serverMap.Add(serverAddressHash, serverAddress);

                    // Add it to the continuum
                    this.keyContinuum[(i * this.numberOfHashesPerServer + j)] = serverAddressHash;
                }
            }

            // Sort the continuum
            Array.Sort(this.keyContinuum);
        }

        /// <summary>
        /// Maps a key to the server owning the first ring point strictly above the key's hash. A
        /// hash at or above the largest point maps to the last point.
        /// </summary>
        public string GetServerAddress(string objectKey)
        {
            // Compute hash for the supplied key
            uint keyHash = HashAlgorithm.HashFNV1a32bits(Encoding.ASCII.GetBytes(objectKey));

            // Perform binary search to find the corresponding server address where the object is stored
            int index = BinarySearch(this.keyContinuum, keyHash, 0, this.keyContinuum.Length);

            uint serverMapKey = this.keyContinuum[index];
            return this.serverMap[serverMapKey];
        }

        /// <summary>
        /// Returns the index of the first element greater than key, or the last index when every
        /// element is at or below key. Needs a sorted, non-empty array.
        /// </summary>
        private int BinarySearch(uint[] array, uint key, int min, int max)
        {
            int lowerBound = -1;

            // Check last element
            if (array[array.Length - 1] <= key)
            {
                lowerBound = array.Length - 1;
            }
            else
            {
                while (true)
                {
                    int middle = (min + max) / 2;

                    // Stops when this element is above key and it is either the first element or
                    // its predecessor is at or below key.
                    if (array[middle] > key && (middle == 0 || array[middle - 1] <= key))
                    {
                        lowerBound = middle;
                        break;
                    }
                    else if (array[middle] <= key)
                    {
                        min = middle + 1;
                    }
                    else if (array[middle] > key)
                    {
                        max = middle - 1;
                    }
                }
            }

            return lowerBound;
        }
    }
}
