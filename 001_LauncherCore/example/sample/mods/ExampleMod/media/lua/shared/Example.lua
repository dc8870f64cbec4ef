print("Example mod loaded")
