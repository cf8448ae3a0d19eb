# stand-in: placeholder for the live listener
