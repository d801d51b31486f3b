"""Stand-in for the Urban Rotor hosting engine that `Urban Rotor.exe --server` runs: bootstrap.py's server, with no parent."""
from bootstrap import main

main()
