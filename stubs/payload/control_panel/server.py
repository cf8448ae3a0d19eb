# stand-in: placeholder for the control panel server
