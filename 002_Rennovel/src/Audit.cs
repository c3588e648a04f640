// (belum ditulis)
